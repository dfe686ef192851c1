/*
 * Pauses device enumeration and parameter get/set work when no client ping arrives for a while,
 * and resumes it afterwards. The constructor starts a background poll every 5000 ms that runs
 * CheckLastPing, which compares LastPing with an 8-second timeout. Callers update LastPing to keep
 * the work running, and NewConnection restarts it at once. Both changes run under one lock and are
 * gated by _isEnumerating, so each stop or start happens once for each change of state. The class
 * also exposes version info and a log level model whose setter changes the Serilog minimum level.
 */
using Common.Tools;
using Common.Tools.Background;
using RenviRio.Communication;
using RenviRio.Parameters;
using System;
using WindToolsService.Common;
using WindToolsWebService.Models;
using Serilog;
using Serilog.Core;
using Common.Logging;

namespace WindToolsWebService.Controllers
{
    public class PagesController : IPagesController
    {
        private const int PAGE_TIMEOUT_SEC = 8;

        private IBackgroundPoll _poller;
        private TimeSpan _timeout;
        private IDeviceConnectionManager _deviceConnectionManager;
        private IParameterGetSetEngine _parameterGetSetEngine;
        private ILog _logger;
        /// <summary>
        /// True while enumeration and get/sets are believed to be running; it starts true.
        /// </summary>
        private bool _isEnumerating;
        private SerilogProvider _serilogProvider;
        private LogLevelModel _levelSwitch;

        private readonly object _lock = new object();

        public PagesController(IBackgroundPollFactory pollFactory, IDeviceConnectionManager deviceConnectionManager, IParameterGetSetEngine parameterGetSetEngine,
            VersionInfo versionInfo, ILogProvider logProvider)
        {
            _isEnumerating = true;

            // Starting LastPing at construction means the first stop comes no sooner than 8
            // seconds later.
            LastPing = DateTime.Now;
            Version = versionInfo;
            // The cast requires the provider to be a SerilogProvider; any other ILogProvider
            // throws InvalidCastException here.
            _serilogProvider = (SerilogProvider)logProvider;
            _levelSwitch = new LogLevelModel()
            {
                LogLevel = _serilogProvider.LevelSwitch.MinimumLevel
            };

            _logger = logProvider.GetLogger<PagesController>();
            _timeout = new TimeSpan(0, 0, PAGE_TIMEOUT_SEC);
            _deviceConnectionManager = deviceConnectionManager;
            _parameterGetSetEngine = parameterGetSetEngine;


            _poller = pollFactory.GetNewBackgroundPoll(5000); //Every 5 seconds
            _poller.PollMethod = CheckLastPing;
            _poller.StartPolling();
        }

        private bool CheckLastPing()
        {
            lock (_lock)
            {
                //If we haven't pinged in a while, lets shut down device enumeration and getsets
                if ((DateTime.Now.Subtract(LastPing) > _timeout) && (_isEnumerating))
                {
                    _isEnumerating = false;

                    //Stop getsets and device enumeration
                    _parameterGetSetEngine.Stop();

                    // The manager is stopped without waiting, and only when it is not null.
                    if(_deviceConnectionManager != null)
                    _deviceConnectionManager.StopNoWait();

                    _logger.Info("Device Enumerator Stopped");
                    return false;
                }
                else if ((DateTime.Now.Subtract(LastPing) < _timeout) && (!_isEnumerating))
                {
                    _isEnumerating = true;

                    //Restart device enumeration and the getsets stopped with it
                    _deviceConnectionManager.Start();
                    _parameterGetSetEngine.Start();
                    _logger.Info("Device Enumerator Restarted");
                    return true;
                }
            }

            return true;
        }

        public void NewConnection()
        {
            lock (_lock)
            {
                // The restart ignores LastPing, so a caller should also update LastPing; otherwise
                // the next poll, within 5 seconds, finds an old ping and stops the work again.
                if (!_isEnumerating)
                {
                    _isEnumerating = true;

                    //Restart device enumeration and the getsets stopped with it
                    _deviceConnectionManager.Start();
                    _parameterGetSetEngine.Start();
                    _logger.Info("Device Enumerator Restarted");
                }
            }
        }

        /// <summary>
        /// Read by the poll under the lock but written here without it; an old value leads the poll
        /// to stop the work.
        /// </summary>
        public DateTime LastPing { get; set; }

        public VersionInfo Version { get; private set; }

        public LogLevelModel LevelSwitch
        {
            get
            {
                return _levelSwitch;
            }
            // The setter replaces the model and pushes its level to the shared Serilog level
            // switch, so loggers built with that switch use the new level.
            set
            {
                _logger.Info($"Changing log level to {value} from {_levelSwitch}");
                _levelSwitch = value;
                _serilogProvider.LevelSwitch.MinimumLevel = _levelSwitch.LogLevel;
            }
        }
    }
}
