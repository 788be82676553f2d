/*
 * Hosts the updater's wizard as a Caliburn.Micro conductor that keeps one screen active. The
 * active screen is chosen by an integer index into a fixed map of view models, and aggregator
 * messages move that index. NavigationModeEnum messages step forward, back, to the first or to the
 * last screen, and every move ends in NavigateToSelectedView. NavigationModel messages replace the
 * button state, InfoModel messages append log entries, and AppModesEnum messages change the title
 * suffix. The index starts at 0, or at -1 when a firmware path was given at start-up. Cancel
 * either shuts the application down from the final screen or broadcasts a cancel request for the
 * active screen to handle.
 */
using Caliburn.Micro;
using MahApps.Metro.Controls;
using Belretix.Logger;
using Belretix.Logger.Model;
using EcoUpdater.Helpers.Enums;
using EcoUpdater.Helpers.Extensions;
using EcoUpdater.Model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using I18nResources;

namespace EcoUpdater.ViewModels
{
    public class ShellViewModel : Conductor<IScreen>,
        IHandle<InfoModel>,
        IHandle<AppModesEnum>,
        IHandle<NavigationModel>,
        IHandle<NavigationModeEnum>
    {
        private readonly IEventAggregator _eventAggregator;

        #region Properties

        private readonly string _baseAppName;
        /// <summary>
        /// Key of the active entry in _viewModelsDict, between -1 and 3; it defaults to 0 unless
        /// the constructor picks -1.
        /// </summary>
        private int _currentViewIdx;
        private string _appTitle;
        /// <summary>
        /// Keys give the wizard order, and -1 holds the automatic-update screen. PreviousView never
        /// steps back to -1 because it stops at 0.
        /// </summary>
        private Dictionary<int, IScreen> _viewModelsDict;

        private ObservableCollection<InfoModel> _infos;
        private InfoModel _selectedLogInfo;

        private NavigationModel _navigationModel;

        public ObservableCollection<InfoModel> Infos
        {
            get { return _infos; }
            set
            {
                _infos = value;
                NotifyOfPropertyChange(() => Infos);
            }
        }

        public string AppTitle
        {
            get { return _appTitle; }
            set
            {
                _appTitle = value;
                NotifyOfPropertyChange(() => AppTitle);
            }
        }

        public InfoModel SelectedLogInfo
        {
            get { return _selectedLogInfo; }
            set
            {
                _selectedLogInfo = value;
                NotifyOfPropertyChange(() => SelectedLogInfo);
            }
        }

        public NavigationModel NavigationModel
        {
            get { return _navigationModel; }
            set
            {
                _navigationModel = value;
                NotifyOfPropertyChange(() => NavigationModel);
            }
        }

        private IScreen _transmissionIndicator;

        public IScreen TransmissionIndicator
        {
            get { return _transmissionIndicator; }
            set
            {
                _transmissionIndicator = value;
                NotifyOfPropertyChange(() => TransmissionIndicator);
            }
        }
        #endregion

        #region Constructor
        public ShellViewModel(IEventAggregator eventAggregator, NavigationModel navigationModel)
        {
            _eventAggregator = eventAggregator;
            NavigationModel = navigationModel;

            //Create the primary app title (and version for now)
            var appName = Assembly.GetExecutingAssembly().GetName().Name;
            var appVersion = Assembly.GetExecutingAssembly().GetName().Version;
            // The base title is the assembly name, a space and its version. AppModesEnum messages
            // append a suffix to it or restore it.
            _baseAppName = $"{appName} {appVersion}";
            AppTitle = _baseAppName;

            Infos = new ObservableCollection<InfoModel>();

            // Each screen is resolved from the container once, here, and the same instance is
            // reactivated on every later navigation to its key.
            _viewModelsDict = new Dictionary<int, IScreen>
            {
                {-1, IoC.Get<AutomaticUpdateViewModel>()},
                {0, IoC.Get<SelectDeviceViewModel>()},
                {1, IoC.Get<SelectFirmwareViewModel>()},
                {2, IoC.Get<UpdateDeviceViewModel>()},
                {3, IoC.Get<FirmwareUpdatedViewModel>()}
            };

            var appStartConfiguration = IoC.Get<AppStartConfiguration>();

            //Automatic update from CLI
            if (!String.IsNullOrEmpty(appStartConfiguration.ClickedFirmwarePath))
                _currentViewIdx = -1;
            // Activates screen -1 when a firmware path was supplied, otherwise screen 0.
            NavigateToSelectedView();

            //Used only in shell for indicating transmission states.
            TransmissionIndicator = IoC.Get<TransmissionIndicatorViewModel>();

            // Subscribing is what routes messages published elsewhere into the four Handle methods
            // below.
            _eventAggregator.Subscribe(this);
        }
        #endregion

        #region IHandle Implementation

        public void Handle(InfoModel message)
        {
            // Each new message also becomes the selected one, so the selection always follows the
            // latest entry.
            Infos.Add(message);
            SelectedLogInfo = message;
        }

        public void Handle(AppModesEnum message)
        {
            switch (message)
            {
                default:
                {
                    //Bootloader's version
                    string name = message.DisplayText();
                    // The Contains check stops a repeated mode message from appending the same
                    // suffix twice. Suffixes of different modes add up until a Default message
                    // resets the title.
                    if(!AppTitle.Contains(name))
                        AppTitle = AppTitle + " " + name;
                    break;
                }
                case AppModesEnum.Default:
                {
                    //By Default, don't show the app mode
                    AppTitle = _baseAppName;
                    break;
                }
            }
        }

        public void Handle(NavigationModel navModel)
        {
            NavigationModel = navModel;
        }

        public void Handle(NavigationModeEnum navMode)
        {
            //If it's a next or previous view
            if (navMode == NavigationModeEnum.Next)
                NextView();
            if (navMode == NavigationModeEnum.Previous)
                PreviousView();

            if (navMode == NavigationModeEnum.Last)
            {
                // Takes the last dictionary entry enumerated, the key 3 entry as inserted in the
                // constructor, and jumps there directly without activating the screens in between.
                _currentViewIdx = _viewModelsDict.Last().Key;
                NavigateToSelectedView();
            }

            if (navMode == NavigationModeEnum.First)
            {
                _currentViewIdx = 0;
                NavigateToSelectedView();
            }
        }

        #endregion

        #region Actions

        public void PreviousView()
        {
            // 0 is the lower bound for stepping back; a First message also sets the index to 0.
            if (_currentViewIdx == 0)
                return;

            _currentViewIdx--;
            NavigateToSelectedView();
        }

        public void NextView()
        {
            // The last key (3) is the upper bound; the count would also include the key -1.
            if (_currentViewIdx == _viewModelsDict.Last().Key)
                return;

            _currentViewIdx++;
            NavigateToSelectedView();
        }

        private void NavigateToSelectedView()
        {
            // If no entry has the key, FirstOrDefault yields a default pair, and its null Value is
            // what reaches ActivateItem.
            ActivateItem(_viewModelsDict.Where(x => x.Key == _currentViewIdx).FirstOrDefault().Value);
        }

        public void DisplayPasswordBoxShortcutAction()
        {
            // Only publishes the shortcut; nothing in this class reacts to ShortcutsEnum.
            _eventAggregator.PublishOnUIThread(ShortcutsEnum.DisplayPasswordBox);
        }

        /// <summary>
        /// On the FirmwareUpdatedViewModel screen (key 3), the shell unsubscribes and then shuts
        /// the application down. On any other screen it publishes CancelButtonEnum.Cancel, which
        /// UpdateDeviceViewModel answers by cancelling its running steps.
        /// </summary>
        public void Cancel()
        {
            //Exit application after last step
            if (_currentViewIdx == _viewModelsDict.Where(vm => vm.Value.GetType() == typeof(FirmwareUpdatedViewModel)).FirstOrDefault().Key)
            {
                _eventAggregator.Unsubscribe(this);
                Application.Current.Shutdown();
            }
            else
                _eventAggregator.PublishOnUIThread(CancelButtonEnum.Cancel);
        }
        #endregion
    }
}
