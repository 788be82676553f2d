/*
 * Wraps a System.Timers.Timer as a restartable one-shot delay. Init wires the handler and
 * interval, Start and Stop clear the Elapsed flag, and the timer callback sets it. DelaySingle
 * restarts the timer and polls that flag until it turns true or the token is cancelled.
 */
using System.Threading.Tasks;
using System.Timers;

namespace EcoUpdater.Helpers
{
    public class DelayTimer
    {
        public Timer Timer { get; set; }
        public bool Elapsed { get; set; }

        public DelayTimer()
        {
            Timer = new Timer();
        }

        /// <summary>
        /// Call once before use, since each call adds another Elapsed handler to the same timer.
        /// </summary>
        public void Init(int interval)
        {
            Timer.Elapsed += TimerElapsedEvent;
            Timer.Interval = interval;
            Timer.AutoReset = true;
            Timer.Enabled = false;
            Elapsed = false;
        }

        public void Start()
        {
            Timer.Stop();
            Timer.Start();
            Timer.Enabled = true;
            Elapsed = false;
        }

        public void Stop()
        {
            Timer.Stop();
            Timer.Enabled = false;
            Elapsed = false;
        }

        private void TimerElapsedEvent(object sender, ElapsedEventArgs e)
        {
            Elapsed = true;
        }

        /// <summary>
        /// Task czekający na jednokrotny timeout. 
        /// </summary>
        public async Task<bool> DelaySingle(System.Threading.CancellationToken cancellationToken)
        {
            Stop();
            Start();
            // Polls in short delays so a cancellation ends the wait within one loop pass; the
            // result is true on timeout and false on cancellation.
            while (!Elapsed)
            {
                await Task.Delay(1);
                if (cancellationToken.IsCancellationRequested)
                {
                    Stop();
                    return false;
                }
            }
            Stop();
            return true;
        }
    }
}
