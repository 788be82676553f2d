/*
 * Holds the step list, the selected step and the latest firmware write progress for a view. It
 * copies progress messages published on the event aggregator into FirmwareProgressModel. Acitvate
 * subscribes; Deactivate unsubscribes and resets progress to a new default model, so progress
 * arrives only between those two calls.
 */
using Caliburn.Micro;
using EcoUpdater.Interfaces;
using EcoUpdater.Model;
using System.Collections.ObjectModel;

namespace EcoUpdater.ViewModels
{
    public class _UpdateDeviceStepsViewModel : Screen, IHandle<FirmwareWriteProgressModel>
    {
        private readonly IEventAggregator _eventAggregator;

        private ObservableCollection<IStep> _updateFirmwareSteps;
        private IStep _selectedStep;
        private FirmwareWriteProgressModel _firmwareProgressModel;

        public ObservableCollection<IStep> UpdateFirmwareSteps
        {
            get => _updateFirmwareSteps;
            set
            {
                _updateFirmwareSteps = value;
                NotifyOfPropertyChange(nameof(UpdateFirmwareSteps));
            }
        }

        public IStep SelectedStep
        {
            get => _selectedStep;
            set
            {
                _selectedStep = value;
                NotifyOfPropertyChange(nameof(SelectedStep));
            }
        }

        public FirmwareWriteProgressModel FirmwareProgressModel
        {
            get => _firmwareProgressModel;
            set
            {
                _firmwareProgressModel = value;
                NotifyOfPropertyChange(nameof(FirmwareProgressModel));
            }
        }

        public _UpdateDeviceStepsViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            // Starting with a default model means FirmwareProgressModel is not null before the
            // first progress message arrives.
            FirmwareProgressModel = new FirmwareWriteProgressModel();
        }

        public void Acitvate()
        {
            _eventAggregator.Subscribe(this);
        }

        public void Deactivate()
        {
            // The reset happens before unsubscribing, so the next activation starts from default
            // progress rather than the last value received.
            FirmwareProgressModel = new FirmwareWriteProgressModel();
            _eventAggregator.Unsubscribe(this);

            NotifyOfPropertyChange(nameof(FirmwareProgressModel));
        }

        public void Handle(FirmwareWriteProgressModel progressModel)
        {
            // Each message replaces the whole model reference rather than updating its fields, and
            // the setter raises the change notification.
            FirmwareProgressModel = progressModel;
        }
    }
}
