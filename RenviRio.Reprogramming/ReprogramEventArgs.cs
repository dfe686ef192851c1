using System;

namespace RenviRio.Reprogramming
{
    /// <summary>
    /// Carries the reprogrammer's status, state and whole-percent progress to
    /// ReprogramStatusUpdate subscribers.
    /// </summary>
    public class ReprogramEventArgs : EventArgs
    {
        public ReprogramEventArgs(ReprogramStatusCode status, ReprogramState state, short percentageComplete)
        {
            CurrentStatus = status;
            CurrentState = state;
            PercentageComplete = percentageComplete;
        }

        public ReprogramStatusCode CurrentStatus { get; }

        public ReprogramState CurrentState { get; }

        /// <summary>
        /// 0 to 100.
        /// </summary>
        public short PercentageComplete { get; }
    }
}
