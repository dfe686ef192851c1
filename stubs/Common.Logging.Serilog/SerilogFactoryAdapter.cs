// Stand-in for the Common.Logging.Serilog bridge (no registry serves it for this Common.Logging version):
// hands every Common.Logging logger's events to a Serilog logger.
using System;
using Common.Logging.Factory;
using Serilog.Events;

namespace Common.Logging.Serilog
{
    /// <summary>
    /// Builds Common.Logging loggers that write through one Serilog logger, with the logger's name as its source context.
    /// </summary>
    public class SerilogFactoryAdapter : AbstractCachingLoggerFactoryAdapter
    {
        private readonly global::Serilog.ILogger _logger;

        public SerilogFactoryAdapter(global::Serilog.ILogger logger)
        {
            _logger = logger;
        }

        protected override ILog CreateLogger(string name)
        {
            return new SerilogCommonLogger(_logger.ForContext(global::Serilog.Core.Constants.SourceContextPropertyName, name));
        }

        /// <summary>
        /// One Common.Logging logger over a Serilog logger.
        /// </summary>
        private class SerilogCommonLogger : AbstractLogger
        {
            private readonly global::Serilog.ILogger _logger;

            public SerilogCommonLogger(global::Serilog.ILogger logger)
            {
                _logger = logger;
            }

            public override bool IsTraceEnabled => _logger.IsEnabled(LogEventLevel.Verbose);

            public override bool IsDebugEnabled => _logger.IsEnabled(LogEventLevel.Debug);

            public override bool IsInfoEnabled => _logger.IsEnabled(LogEventLevel.Information);

            public override bool IsWarnEnabled => _logger.IsEnabled(LogEventLevel.Warning);

            public override bool IsErrorEnabled => _logger.IsEnabled(LogEventLevel.Error);

            public override bool IsFatalEnabled => _logger.IsEnabled(LogEventLevel.Fatal);

            protected override void WriteInternal(LogLevel level, object message, Exception exception)
            {
                var serilogLevel = ToSerilog(level);
                if (_logger.IsEnabled(serilogLevel))
                {
                    _logger.Write(serilogLevel, exception, "{Message:l}", message?.ToString());
                }
            }

            private static LogEventLevel ToSerilog(LogLevel level)
            {
                switch (level)
                {
                    case LogLevel.All:
                    case LogLevel.Trace:
                        return LogEventLevel.Verbose;
                    case LogLevel.Debug:
                        return LogEventLevel.Debug;
                    case LogLevel.Info:
                        return LogEventLevel.Information;
                    case LogLevel.Warn:
                        return LogEventLevel.Warning;
                    case LogLevel.Error:
                        return LogEventLevel.Error;
                    default:
                        return LogEventLevel.Fatal;
                }
            }
        }
    }
}
