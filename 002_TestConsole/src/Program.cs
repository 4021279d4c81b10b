/*
 * Console entry point: calls Common.LoadApp once, then runs KySo on a new clsKySo instance.
 */
using EINVOICENET.SERVICE.SIGNING;

namespace TestConsole
{
    class Program
    {
        static void Main(string[] args)
        {

            EINVOICENET.SERVICE.SIGNING.Common.LoadApp();
            clsKySo objKySo = new clsKySo();
            objKySo.KySo();
        }
    }
}
