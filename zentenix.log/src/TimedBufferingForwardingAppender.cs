/*
 * Buffering forwarder that also flushes on a repeating timer and at once on any event at
 * AutoFlushOnLevel or above, so buffered events reach the attached appenders within
 * TimeoutInSeconds. ActivateOptions starts the timer and OnClose disposes it.
 */
using log4net.Appender;
using log4net.Core;

namespace zentenix.log
{
    internal class TimedBufferingForwardingAppender : BufferingForwardingAppender
    {
        private System.Timers.Timer _timer;
        public int TimeoutInSeconds { get; set; }
        public Level AutoFlushOnLevel { get; set; } = Level.Warn;

        public override void ActivateOptions()
        {
            base.ActivateOptions();
            // With a timeout of zero or less no timer is started, so only a full buffer or a
            // severe event flushes. An existing timer is disposed first, so repeated activation
            // never leaves two running.
            if (TimeoutInSeconds > 0)
            {
                if (_timer != null)
                {
                    _timer.Stop();
                    _timer.Elapsed -= _timer_Elapsed;
                    _timer.Dispose();
                    _timer = null;
                }
                _timer = new System.Timers.Timer();
                // Converts seconds to milliseconds: 30 gives 30000.
                _timer.Interval = TimeoutInSeconds * 1000;
                _timer.AutoReset = true;
                _timer.Elapsed += _timer_Elapsed;
                _timer.Start();
            }
        }

        private void _timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            this.Flush();
        }

        protected override void OnClose()
        {
            base.OnClose();
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Elapsed -= _timer_Elapsed;
                _timer.Dispose();
                _timer = null;
            }
        }

        protected override void Append(LoggingEvent loggingEvent)
        {
            base.Append(loggingEvent);
            if (loggingEvent.Level >= this.AutoFlushOnLevel)
            {
                this.Flush();
            }
        }
    }
}
