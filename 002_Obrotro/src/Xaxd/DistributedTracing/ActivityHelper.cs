using System;
using System.Diagnostics;

namespace Obrotro.Xaxd.DistributedTracing
{
    public static class ActivityHelper
    {
        /// <summary>
        /// Clears Activity.Current until the result is disposed, which puts the previous one back.
        /// </summary>
        public static IDisposable HideCurrentActivity()
        {
            return new HiddenActivity(Activity.Current);
        }

        private sealed class HiddenActivity : IDisposable
        {
            private readonly Activity m_Previous;

            public HiddenActivity(Activity previous)
            {
                m_Previous = previous;
                Activity.Current = null;
            }

            public void Dispose()
            {
                Activity.Current = m_Previous;
            }
        }
    }
}
