using System;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Event data for one tick of a SequencedTimer. Every property except ResetDelay is fixed by
    /// the constructor, so a handler can read the tick details but can only change ResetDelay.
    /// </summary>
    public class SequencedTimerEventArgs : EventArgs
    {
        /// <summary>
        /// Internal, so only code inside this assembly can create instances.
        /// </summary>
        internal SequencedTimerEventArgs(SequencedTimer timer, DateTime longIntervalStart,
            TimeSpan elapsedSinceSequenceStart, TimeSpan nextInterval, bool isLongInterval, TimeSpan maxTimeToNextLongIntervalRun)
        {
            Timer = timer;
            LongIntervalStart = longIntervalStart;

            ElapsedSinceSequenceStart = elapsedSinceSequenceStart;
            NextInterval = nextInterval;
            IsLongInterval = isLongInterval;
            MaxTimeToNextLongIntervalRun = maxTimeToNextLongIntervalRun;
        }

        public SequencedTimer Timer { get; private set; }
        public DateTime LongIntervalStart { get; private set; }
        public TimeSpan ElapsedSinceSequenceStart { get; private set; }

        /// <summary>
        /// This is the amount of time the Timer event will wait before its next run.
        /// </summary>
        public TimeSpan NextInterval { get; private set; }

        /// <summary>
        /// This value is stored as given and not checked against NextInterval or
        /// ElapsedSinceSequenceStart.
        /// </summary>
        public TimeSpan MaxTimeToNextLongIntervalRun { get; private set; }

        /// <summary>
        /// This flag specifies whether the tick was originated from the normal interval or from the LongInterval time out and the delayed event.
        /// </summary>
        public bool IsLongInterval { get; private set; }

        /// <summary>
        /// Set this value to create a new delay before the next tick.
        /// </summary>
        public TimeSpan ResetDelay { get; set; }
    }
}
