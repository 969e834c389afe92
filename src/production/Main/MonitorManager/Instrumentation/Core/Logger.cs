/*
 * Concrete logger whose static trace methods all come from LoggerBase.
 */
namespace Intel.PerfTune.Instrumentation.Core
{
    public sealed class Logger : LoggerBase<Logger>
    {
    }
}
