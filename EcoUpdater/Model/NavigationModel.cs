using I18nResources;

namespace EcoUpdater.Model
{
    /// <summary>
    /// Model reprezentujący stan paneli nawigacji
    /// </summary>
    public class NavigationModel
    {
        /// <summary>
        /// Tekst przycisku <see cref="MainWindow.PreviousButton"/>
        /// </summary>
        public string PreviousContent { get; private set; }

        /// <summary>
        /// Tekst przycisku <see cref="MainWindow.NextButton"/>>
        /// </summary>
        public string NextContent { get; private set; }

        /// <summary>
        /// Tekst przycisku <see cref="MainWindow.CancelButton"/>
        /// </summary>
        public string CancelContent { get; private set; }
        
        /// <summary>
        /// Status przycisku <see cref="MainWindow.PreviousButton"/>
        /// </summary>
        public bool PreviousEnabled { get; private set; }

        /// <summary>
        /// Widoczność przycisku <see cref="MainWindow.PreviousButton"/>
        /// </summary>
        public bool PreviousVisibled { get; private set; }

        /// <summary>
        /// Status przycisku <see cref="MainWindow.NextButton"/>
        /// </summary>
        public bool NextEnabled { get; private set; }

        /// <summary>
        /// Widoczność przycisku <see cref="MainWindow.NextButton"/>
        /// </summary>
        public bool NextVisibled { get; private set; }

        /// <summary>
        /// Widoczność przycisku <see cref="MainWindow.CancelButton"/>
        /// </summary>
        public bool CancelVisibled { get; private set; }

        /// <summary>
        /// Status przycisku <see cref="MainWindow.CancelButton"/>
        /// </summary>
        public bool CancelEnabled { get; private set; }

        /// <summary>
        /// Konstruktor inicjalizuje model z wartościami domyślnymi
        /// </summary>
        public NavigationModel()
        {
            // Next starts disabled so a step must explicitly allow moving forward; the other
            // buttons start usable.
            PreviousEnabled = true;
            PreviousVisibled = true;
            NextEnabled = false;
            NextVisibled = true;
            CancelEnabled = true;
            CancelVisibled = true;
            // Button texts are read from resources at construction time, so a later culture change
            // does not update an existing model.
            PreviousContent = Resources.Previous;
            NextContent = Resources.Next;
            CancelContent = Resources.Cancel;
        }

        /// <summary>
        /// Every setter returns the same instance so a panel state can be built in one chained
        /// expression.
        /// </summary>
        public NavigationModel SetPreviousIsEnable(bool value)
        {
            PreviousEnabled = value;

            return this;
        }

        public NavigationModel SetPreviousVisibility(bool value)
        {
            PreviousVisibled = value;

            return this;
        }

        public NavigationModel SetNextIsEnable(bool value)
        {
            NextEnabled = value;

            return this;
        }

        public NavigationModel SetNextVisibility(bool value)
        {
            NextVisibled = value;

            return this;
        }

        public NavigationModel SetCancelVisibility(bool value)
        {
            CancelVisibled = value;

            return this;
        }

        public NavigationModel SetCancelIsEnable(bool value)
        {
            CancelEnabled = value;

            return this;
        }

        public NavigationModel SetPreviousText(string value)
        {
            PreviousContent = value;

            return this;
        }

        public NavigationModel SetNextText(string value)
        {
            NextContent = value;

            return this;
        }

        public NavigationModel SetCancelText(string value)
        {
            CancelContent = value;

            return this;
        }
    }
}
