/*
 * Measures how much of a fixed time budget remains, counting from construction with a Stopwatch
 * started in the constructor. HaveTime and TimeLeft read the elapsed time on every call, so their
 * results change between reads. MinTimeLeft is a separately stored non-negative value that neither
 * of them uses.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Obrotro.Networking.WebSocket.Core
{
    internal struct TimeoutTracker : IEquatable<TimeoutTracker>
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TimeoutTracker(TimeSpan timeout)
        {
            m_timeout = timeout;
            m_minTimeLeft = TimeSpan.Zero;
            // StartNew both creates and starts the Stopwatch, so the budget starts counting here,
            // not at first use.
            m_stopwatch = Stopwatch.StartNew();
        }

        public bool HaveTime
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => m_timeout > m_stopwatch.Elapsed;
        }

        public TimeSpan TimeLeft
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                var remainingTime = m_timeout - m_stopwatch.Elapsed;
                // Clamps at zero once the timeout has passed; a 5 s timeout read after 7 s gives
                // -2 s, returned as zero.
                return remainingTime > TimeSpan.Zero ? remainingTime : TimeSpan.Zero;
            }
        }

        public TimeSpan MinTimeLeft
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => m_minTimeLeft;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => m_minTimeLeft = value >= TimeSpan.Zero ? value : throw new ArgumentOutOfRangeException(nameof(value));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator ==(TimeoutTracker left, TimeoutTracker right) => Equals(left, right);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator !=(TimeoutTracker left, TimeoutTracker right) => !Equals(left, right);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Equals(TimeoutTracker other) => Equals(this, other);

        /// <summary>
        /// Equality needs the same Stopwatch instance, so copies of one tracker compare equal,
        /// while two trackers from separate constructor calls never do, even with equal timeouts.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool Equals(TimeoutTracker left, TimeoutTracker right) =>
            left.m_timeout == right.m_timeout &&
            left.m_minTimeLeft == right.m_minTimeLeft &&
            object.ReferenceEquals(left.m_stopwatch, right.m_stopwatch);

        public override bool Equals(object obj) =>
            obj is TimeoutTracker tt && Equals(this, tt);

        public override int GetHashCode() => m_timeout.GetHashCode() ^ m_minTimeLeft.GetHashCode() ^ m_stopwatch.GetHashCode();

        private readonly TimeSpan m_timeout;
        private TimeSpan m_minTimeLeft;
        private readonly Stopwatch m_stopwatch;
    }
}
