namespace WindToolsService.Common
{
    using global::Common.Logging;
    using global::Common.Tools;
    using Serilog;
    using Serilog.Core;
    using Serilog.Events;

    /// <summary>
    /// A Serilog implementation of ILogProvider used for logging
    /// https://serilog.net/
    /// </summary>
    public sealed class SerilogProvider : ILogProvider
    {
        /// <summary>
        /// The single instance of this class (singleton pattern)
        /// </summary>
        private static SerilogProvider instance;

        /// <summary>
        /// The log level switch
        /// </summary>
        private static LoggingLevelSwitch levelSwitch;

        /// <summary>
        /// Sends every Common.Logging logger to the console through Serilog, at the level switch's level.
        /// </summary>
        private SerilogProvider()
        {
            Log.Logger = new LoggerConfiguration().MinimumLevel.ControlledBy(LevelSwitch).WriteTo.Console().CreateLogger();
            LogManager.Adapter = new global::Common.Logging.Serilog.SerilogFactoryAdapter(Log.Logger);
        }

        /// <summary>
        /// Gets the singular instance of this class for the singleton pattern
        /// </summary>
        /// <returns>The singe instance of this class</returns>
        public static SerilogProvider Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new SerilogProvider();
                }

                return instance;
            }
        }

        /// <summary>
        /// Gets the loglevel switch
        /// </summary>
        public LoggingLevelSwitch LevelSwitch
        {
            get
            {
                if (levelSwitch == null)
                {
                    // The switch is created at Information and then lowered straight away, so its
                    // starting minimum is Debug.
                    levelSwitch = new LoggingLevelSwitch(LogEventLevel.Information);
                    levelSwitch.MinimumLevel = LogEventLevel.Debug;
                }

                // The switch is static, so every logger configured with it follows a runtime
                // change to MinimumLevel.
                return levelSwitch;
            }
        }
        
        /// <summary>
        /// Gets an ILog object for the implementing type
        /// </summary>
        /// <typeparam name="T">The type of the target class the ILog object will be used by</typeparam>
        /// <returns>An ILog object to be used by the target class</returns>
        public global::Common.Logging.ILog GetLogger<T>()
        {
            // Logging goes through the Common.Logging LogManager, so output depends on the adapter
            // configured there rather than on this class.
            return LogManager.GetLogger<T>();
        }
    }
}
