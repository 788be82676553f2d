namespace EcoUpdater.Helpers.Enums
{
    /// <summary>
    /// Enum przechowujący dane o wyglądzie przycisku <see cref="MainWindow.CancelButton"/>
    /// </summary>
    public enum CancelButtonEnum
    {
        /// <summary>
        /// Decides how the cancel button looks: it either cancels or exits.
        /// </summary>
        Cancel,
        Exit
    }
}
