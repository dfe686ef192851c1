// Stand-in for the maker's Common.Tools helper library (no registry serves it): background polling threads.
using System;
using System.Threading;
using Common.Logging;

namespace Common.Tools.Background
{
    /// <summary>
    /// A method called every PollPeriod milliseconds on its own thread until stopped.
    /// </summary>
    public interface IBackgroundPoll
    {
        int PollPeriod { get; set; }
        Func<bool> PollMethod { get; set; }
        bool IsStopped { get; }
        void StartPolling();
        void StopPolling();
        void StopPollingNoWait();
    }

    public interface IBackgroundPollFactory
    {
        IBackgroundPoll GetNewBackgroundPoll(int periodMs, string name = null);
    }

    public class BackgroundThreadPollFactory : IBackgroundPollFactory
    {
        public IBackgroundPoll GetNewBackgroundPoll(int periodMs, string name = null)
        {
            return new BackgroundThreadPoll(periodMs, name);
        }
    }

    public class BackgroundThreadPoll : IBackgroundPoll
    {
        private static readonly ILog Log = LogManager.GetLogger<BackgroundThreadPoll>();
        private readonly object _lock = new object();
        private readonly string _name;
        private Thread _thread;
        private ManualResetEventSlim _stop;

        public BackgroundThreadPoll(int periodMs, string name)
        {
            PollPeriod = periodMs;
            _name = name ?? "poll";
        }

        public int PollPeriod { get; set; }

        public Func<bool> PollMethod { get; set; }

        public bool IsStopped
        {
            get { lock (_lock) { return _thread == null; } }
        }

        public void StartPolling()
        {
            lock (_lock)
            {
                if (_thread != null)
                {
                    return;
                }
                var stop = new ManualResetEventSlim(false);
                _stop = stop;
                _thread = new Thread(() => Run(stop)) { IsBackground = true, Name = _name };
                _thread.Start();
            }
        }

        public void StopPolling()
        {
            var thread = Signal();
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join();
            }
        }

        public void StopPollingNoWait()
        {
            Signal();
        }

        private Thread Signal()
        {
            lock (_lock)
            {
                var thread = _thread;
                _stop?.Set();
                _thread = null;
                return thread;
            }
        }

        private void Run(ManualResetEventSlim stop)
        {
            while (!stop.IsSet)
            {
                try
                {
                    PollMethod?.Invoke();
                }
                catch (Exception ex)
                {
                    Log.Error($"Poll {_name} failed", ex);
                }
                stop.Wait(Math.Max(PollPeriod, 1));
            }
        }
    }
}
