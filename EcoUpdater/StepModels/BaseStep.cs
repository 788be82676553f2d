/*
 * Base class for update steps that holds the serial link, the device and firmware containers, the
 * event aggregator and a delay timer for derived steps to use in their async Execute. The
 * constructor starts every step as NotStarted and initialises the timer with DELAY_INTERVAL, which
 * subclasses may override.
 */
using Caliburn.Micro;
using EcoUpdater.Helpers;
using EcoUpdater.Helpers.Enums;
using EcoUpdater.Interfaces;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Models;
using Belretix.Serial;
using System.Threading;
using System.Threading.Tasks;

namespace EcoUpdater.StepModels
{
    public abstract class BaseStep : IStep
    {
        internal readonly IEventAggregator _eventAggregator;
        internal readonly SerialCommunication _serial;
        internal readonly DevicesContainer _devicesContainer;
        internal DefaultDevice _currentDevice;
        internal DelayTimer _delayTimer;
        internal readonly FirmwareConfigurationContainer _firmwareContainer;
        /// <summary>
        /// The base constructor reads this through virtual dispatch before the derived constructor
        /// body runs, so an override must return a value that does not depend on derived fields.
        /// </summary>
        internal virtual int DELAY_INTERVAL { get { return 1000; } }
        public StepStatusEnum Status { get; set; }
        public string Name { get; set; }

        public BaseStep(IEventAggregator eventAggregator, SerialCommunication serial, DevicesContainer devicesContainer, FirmwareConfigurationContainer firmwareContainer, DelayTimer delayTimer)
        {
            _serial = serial;
            _devicesContainer = devicesContainer;
            _firmwareContainer = firmwareContainer;
            _eventAggregator = eventAggregator;
            _delayTimer = delayTimer;
            Status = StepStatusEnum.NotStarted;

            _delayTimer.Init(DELAY_INTERVAL);
        }

        public abstract Task Execute(DefaultDevice device, CancellationToken cancellationToken = default(CancellationToken));

        public virtual bool StopProcedure()
        {
            // Returns true for every status except Done, including NotStarted, InProgress, Failed
            // and Canceled.
            return !(Status == StepStatusEnum.Done);
        }
    }
}
