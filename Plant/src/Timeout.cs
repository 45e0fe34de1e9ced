/*
 * Compares elapsed milliseconds with a start tick from Environment.TickCount. The started flag is
 * only bookkeeping, set by timeout_start and cleared by timeout_stop, and timeout_iselapsed does
 * not check it.
 */
using System;

namespace Plant
{
    public class Timeout 
    {
        private int m_starttick;
        private bool isstarted;

        public void timeout_start()
        {
            m_starttick = System.Environment.TickCount;
            
            isstarted = true;
        }
        public void timeout_stop()
        {
            isstarted = false;
        }
        
        public bool timeout_isstarted()
        {
            return (isstarted);
        }
        public bool timeout_iselapsed(int deltatime_ms)
        {
            // The interval must be strictly exceeded; unchecked int subtraction keeps the
            // difference correct across a TickCount wrap.
            if (System.Environment.TickCount - m_starttick > deltatime_ms)return (true);
            return (false);
        }

    }
}
