/*
 * Counts errors for one pipeline sink inside a fixed time window and reports whether the sink is
 * still under the error limit, with the limit and window shared by every instance through static
 * fields.
 */
using System;
namespace Obrotro.Monitor.Pipeline
{
    class SinkManager
    {
        private static int _maxNumErrors = 5;
        private static TimeSpan _checkTimeSpan = new TimeSpan(0, 0, 5, 0);

        private IPipelineSink _sink;
        private DateTime _checkTime;
        private int _numErrors = 0;

        public IPipelineSink Sink { get { return _sink; } }

        public SinkManager(IPipelineSink sink)
        {
            _sink = sink;
            _checkTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Records an error and tells whether the sink is still below the error limit for the current time window.
        /// </summary>
        public bool CheckErrors()
        {
            bool result = true;
            _numErrors++;
            TimeSpan elapsed = DateTime.UtcNow - _checkTime;
            if (elapsed <= _checkTimeSpan)
            {
                // With the limit of 5, the first four errors in a window return true and the fifth
                // and later ones return false.
                if (!(_numErrors < _maxNumErrors))
                {
                    result = false;
                }
            }
            else
            {
                // Once more than five minutes have passed since the window start, the window
                // restarts at this error, which counts as one and returns true.
                _numErrors = 1;
                _checkTime = DateTime.UtcNow;
            }
            return result;
        }
    }
}
