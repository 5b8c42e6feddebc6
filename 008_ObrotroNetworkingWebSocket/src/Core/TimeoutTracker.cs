/*
 * Measures how much of a fixed timeout remains, using a Stopwatch started when the tracker is
 * built; TimeLeft and HaveTime read it on every call, and MinTimeLeft is a separate non-negative
 * value the tracker only stores.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Obrotro.Networking.WebSocket.Core
{
    #region Timeout Tracker

    internal struct TimeoutTracker : IEquatable<TimeoutTracker>
    {
        private readonly TimeSpan m_timeout;
        private TimeSpan m_minTimeLeft;
        /// <summary>
        /// Stopwatch is a class, so copies of this struct share one instance and see the same
        /// elapsed time.
        /// </summary>
        private readonly Stopwatch m_stopwatch;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TimeoutTracker(TimeSpan timeout)
        {
            m_timeout = timeout;
            m_minTimeLeft = TimeSpan.Zero;
            m_stopwatch = Stopwatch.StartNew();
        }

        /// <summary>
        /// True only while elapsed time is strictly below the timeout, so a zero or negative
        /// timeout is out of time at once.
        /// </summary>
        public bool HaveTime
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get
                => m_timeout > m_stopwatch.Elapsed;
        }

        public TimeSpan TimeLeft
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get
            {
                // Clamped at zero: a 5s timeout with 7s elapsed gives -2s, returned as zero.
                var timeLeft = m_timeout - m_stopwatch.Elapsed;
                return (timeLeft > TimeSpan.Zero ? timeLeft : TimeSpan.Zero);
            }
        }

        public TimeSpan MinTimeLeft
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get 
                => m_minTimeLeft;
            [MethodImpl(MethodImplOptions.AggressiveInlining)] set
            {
                // Negative values are rejected, so MinTimeLeft stays zero or more.
                if (value < TimeSpan.Zero)
                    throw new ArgumentOutOfRangeException(nameof(value));
                m_minTimeLeft = value;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator ==(TimeoutTracker left, TimeoutTracker right)
        {
            return Equals(left, right);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator !=(TimeoutTracker left, TimeoutTracker right)
        {
            return !Equals(left, right);
        }

        #region Equality

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Equals(TimeoutTracker other)
        {
            return Equals(this, other);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool Equals(TimeoutTracker left, TimeoutTracker right)
        {
            // Equality needs the same Stopwatch instance, so copies of one tracker compare equal,
            // but two trackers built with the same timeout do not.
            return left.m_timeout == right.m_timeout &&
                   left.m_minTimeLeft == right.m_minTimeLeft &&
                   ReferenceEquals(left.m_stopwatch, right.m_stopwatch);
        }

        public override bool Equals(object obj)
        {
            if (obj is TimeoutTracker)
                return Equals(this, (TimeoutTracker)obj);
            return false;
        }

        public override int GetHashCode()
        {
            return unchecked(m_timeout.GetHashCode() ^ m_minTimeLeft.GetHashCode() ^ m_stopwatch.GetHashCode());
        }

        #endregion
    }

    #endregion
}
