// Stand-in for Rebus.Serilog, which no registry here serves: Rebus' log goes to Serilog's static Log.Logger.
using System;
using Rebus.Config;
using Rebus.Logging;
using Log = Serilog.Log;

namespace Rebus.Serilog
{
    public static class SerilogConfigurationExtensions
    {
        public static void Serilog(this RebusLoggingConfigurer configurer)
        {
            configurer.Use(new SerilogLoggerFactory());
        }
    }

    public class SerilogLoggerFactory : AbstractRebusLoggerFactory
    {
        protected override ILog GetLogger(Type type)
        {
            return new SerilogLogger(Log.ForContext(type));
        }
    }

    public class SerilogLogger : ILog
    {
        private readonly global::Serilog.ILogger _logger;

        public SerilogLogger(global::Serilog.ILogger logger)
        {
            _logger = logger;
        }

        public void Debug(string message, params object[] objs) => _logger.Debug(message, objs);

        public void Info(string message, params object[] objs) => _logger.Information(message, objs);

        public void Warn(string message, params object[] objs) => _logger.Warning(message, objs);

        public void Warn(Exception exception, string message, params object[] objs) => _logger.Warning(exception, message, objs);

        public void Error(string message, params object[] objs) => _logger.Error(message, objs);

        public void Error(Exception exception, string message, params object[] objs) => _logger.Error(exception, message, objs);
    }
}
