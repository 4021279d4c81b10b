/*
 * Runs a parameterless Procedure delegate. If it throws, NLogLogger.Info records the first caller
 * outside the TVAN.Common namespace with the exception message, then the original exception is
 * rethrown unchanged. A ThreadAbortException is not logged; the runtime raises it again after the
 * empty handler.
 */
using System;
using TVAN.Common;

namespace TVAN.Common
{
    internal sealed class InOutTracer
    {
        #region private field
        private Procedure procedure;
        	
        private object[] args;
        #endregion

        #region comstructor
        internal InOutTracer(Procedure procedure, object[] args)
        {
            this.procedure = procedure;
            this.args = args;
        }
        #endregion

        #region public
        internal void TraceInOut()
        {
            try
            {
                this.procedure();
            }
            catch (System.Threading.ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                NLogLogger.Info(InOutTracer.GetCalleeString() + "\t" + ex.Message);
                throw;
            }
        }
        #endregion

        #region private

        private static string GetCalleeString()
        {
            // Walks the current stack from the innermost frame and skips types in TVAN.Common,
            // such as this tracer. It names the first outside method as Type.Method, or returns
            // empty if every frame is inside TVAN.Common. It runs inside the catch, so this is the
            // stack of TraceInOut's caller, not the throw site.
            System.Diagnostics.StackFrame[] stackFrames = new System.Diagnostics.StackTrace().GetFrames();
            foreach (var frame in stackFrames)
            {
                if (frame.GetMethod().ReflectedType.Namespace != "TVAN.Common")
                {
                    return string.Format("{0}.{1}", frame.GetMethod().ReflectedType.Name, frame.GetMethod().Name);
                }
            }
            return string.Empty;
        }
        #endregion

        #region Enum
        private enum InOut
        {
            In,
            Out
        }
        #endregion
    }
}
