/*
 * Static helpers that forward to System.Diagnostics.Trace; Trace formats first, so Trace("{0} of
 * {1}", 3, 8) writes "3 of 8".
 */
namespace Intel.PerfTune.Instrumentation
{
    /// <summary>
    /// Writes trace lines through System.Diagnostics.Trace.
    /// </summary>
    public abstract class LoggerBase<T> where T : LoggerBase<T>
    {
        public static void Trace(string format, params object[] args)
        {
            System.Diagnostics.Trace.WriteLine(string.Format(format, args));
        }

        public static void TraceError(string message)
        {
            System.Diagnostics.Trace.TraceError(message);
        }
    }
}
