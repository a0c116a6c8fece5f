/*
 * Measures elapsed time in DateTime ticks of 100 ns. Ticks is the time since construction, while
 * Diff returns the time since the previous Diff call and moves that mark forward.
 */
namespace PppNet
{
    public class TickCount
    {
        long previousTick;
        long startTick;

        public TickCount()
        {
            startTick = previousTick = System.DateTime.Now.Ticks;
        }

        public int Ticks
        {
            get
            {
                return (int)(System.DateTime.Now.Ticks - startTick);
            }
        }

        public int Diff
        {
            get
            {
                long now = System.DateTime.Now.Ticks;
                // The int cast keeps only the low 32 bits, so only gaps up to about 214 seconds
                // fit.
                int diff = (int)(now - previousTick);
                previousTick = now;
                return diff;
            }
        }
    }
}
