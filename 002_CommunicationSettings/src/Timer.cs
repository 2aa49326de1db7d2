using System;

namespace CommunicationSettings
{
    /// <summary>
    /// Timeout counted in milliseconds from its start or its last Reset, with Environment.TickCount.
    /// </summary>
    class Timer
    {
        private int timeout;
        private int start;

        public Timer(int milliseconds)
        {
            timeout = milliseconds;
            start = Environment.TickCount;
        }

        public void Reset()
        {
            start = Environment.TickCount;
        }

        public bool IsElapsed
        {
            get
            {
                return Environment.TickCount - start >= timeout;
            }
        }
    }
}
