// Stand-in for the exception-reporting library the plug-in's build adds: instead of sending a
// report it writes the exception to the plug-in's log.
using System;

namespace SmartAssembly.ReportException
{
    public static class ExceptionReporting
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetLogger("smartassembly-report");

        public static void Report(Exception exception)
        {
            _logger.Error(exception, "Reported exception");
        }
    }
}
