/*
 * Drives two activity indicators, one for sending and one for receiving, from
 * TransmissionStatesEnum messages on the event aggregator. A Sending or Receiving message sets the
 * matching state and restarts a one-shot 100 ms timer. When that timer expires, the state drops
 * back to its idle value. Messages arriving less than 100 ms apart keep restarting the timer, so a
 * steady stream holds the indicator on and it goes idle 100 ms after the last message.
 */
using Caliburn.Micro;
using EcoUpdater.Common.Enums;
using System;
using System.Timers;

namespace EcoUpdater.ViewModels
{
    public class TransmissionIndicatorViewModel : Screen,
        IHandle<TransmissionStatesEnum>
    {
        #region Properties
        private TransmissionStatesEnum _receivingState;
        private TransmissionStatesEnum _transmittingState;

        private readonly IEventAggregator _eventAggregator;
        private readonly Timer _receiveIndicatorTimer;
        private readonly Timer _transmitIndicatorTimer;

        public TransmissionStatesEnum ReceivingState
        {
            get { return _receivingState; }
            set
            {
                _receivingState = value;
                NotifyOfPropertyChange(() => ReceivingState);
            }
        }

        public TransmissionStatesEnum TransmittingState
        {
            get { return _transmittingState; }
            set
            {
                _transmittingState = value;
                NotifyOfPropertyChange(() => TransmittingState);
            }
        }
        #endregion

        #region Contructors
        public TransmissionIndicatorViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            // Subscribes at construction, not on activation, so messages arrive even while this
            // screen is not active.
            _eventAggregator.Subscribe(this);

            TransmittingState = TransmissionStatesEnum.SendingIdle;
            ReceivingState = TransmissionStatesEnum.ReceivingIdle;

            _receiveIndicatorTimer = new Timer();
            InitTimer(_receiveIndicatorTimer, 100, ReceiveIndicatorTimerElapsedEvent);

            _transmitIndicatorTimer = new Timer();
            InitTimer(_transmitIndicatorTimer, 100, TransmitIndicatorTimerElapsedEvent);
        }
        #endregion

        #region IHandle implementation
        /// <summary>
        /// Idle values arriving as messages are ignored; only the timer handlers set the idle
        /// states.
        /// </summary>
        public void Handle(TransmissionStatesEnum message)
        {
            if (message == TransmissionStatesEnum.Sending)
            {
                TransmittingState = TransmissionStatesEnum.Sending;
                StartTimer(_transmitIndicatorTimer);
            }

            if (message == TransmissionStatesEnum.Receiving)
            {
                ReceivingState = TransmissionStatesEnum.Receiving;
                StartTimer(_receiveIndicatorTimer);
            }
        }
        #endregion

        #region Helper methods
        public void InitTimer(Timer timer, int interval, ElapsedEventHandler handler)
        {
            timer.Elapsed += handler.Invoke;
            timer.Interval = interval;
            // With AutoReset false, the timer fires once per Start. Elapsed runs on a thread-pool
            // thread, so the idle states are set off the UI thread.
            timer.AutoReset = false;
            timer.Enabled = false;
        }

        public void StartTimer(Timer timer)
        {
            // Stopping before Start restarts the countdown, so the 100 ms is measured from the
            // latest message rather than from the first one of a burst.
            timer.Stop();
            timer.Start();
            timer.Enabled = true;
        }

        public void StopTimer(Timer timer)
        {
            timer.Stop();
            timer.Enabled = false;
        }
        #endregion

        #region Timer events
        private void ReceiveIndicatorTimerElapsedEvent(object sender, ElapsedEventArgs e)
        {
            ReceivingState = TransmissionStatesEnum.ReceivingIdle;
        }

        private void TransmitIndicatorTimerElapsedEvent(object sender, ElapsedEventArgs e)
        {
            TransmittingState = TransmissionStatesEnum.SendingIdle;
        }
        #endregion
    }
}
