using System;
using System.Diagnostics;
using System.Threading;

namespace TVAN.Common
{
    // Represents a procedure.
    public delegate void Procedure();

    // Executes web form event handler.
    internal sealed class WebFormEventHandlerExecutor
    {
        private Procedure procedure;

        // Ctor
        internal WebFormEventHandlerExecutor(Procedure procedure)
        {
            this.procedure = procedure;
        }

        // Executes the procedure.
        internal void ExecuteWebFormEventHandler()
        {
            // The handler is skipped when any validator on the current page has failed.
            if (!IsValid())
            {
                return;
            }

            // ThreadAbortException (from Response.End or Redirect) is swallowed without logging;
            // the runtime re-raises it after the catch. Other exceptions are logged (in debug
            // mode) and rethrown, so the page does not go on as if the handler had succeeded.
            try
            {
                procedure();
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                NLogLogger.Info(GetCalleeString() + "\t" + ex.Message);
                throw;
            }
        }

        // Gets callee string in the form of [ReflectedTypeName].[MethodName].
        private static string GetCalleeString()
        {
            StackTrace stackTrace = new StackTrace();
            StackFrame[] stackFrames = stackTrace.GetFrames();
            StackFrame targetFrame;
            for (int i = 0; i < stackFrames.Length; i++)
            {
                targetFrame = stackFrames[i];

                // Returns the first stack frame whose type lies outside the TVAN.Common
                // namespace, or empty when every frame lies inside it.
                if (targetFrame.GetMethod().ReflectedType.Namespace != "TVAN.Common")
                {
                    return string.Format("{0}.{1}", targetFrame.GetMethod().ReflectedType.Name, targetFrame.GetMethod().Name);
                }
            }
            return string.Empty;
        }

        // Determines whether all validation controls of the current page are valid.
        private static bool IsValid()
        {
            try
            {
                return ((System.Web.UI.Page)System.Web.HttpContext.Current.Handler).IsValid;
            }
            catch (System.Web.HttpException ex)
            {
                // Page.IsValid throws HttpException when validation has not run. Only this error
                // code is treated as valid; any other HttpException propagates.
                if (ex.ErrorCode != unchecked((int)0x80004005))
                {
                    throw;
                }
                return true;
            }
        }
    }
}
