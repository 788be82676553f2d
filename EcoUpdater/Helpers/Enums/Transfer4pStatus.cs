namespace EcoUpdater.Helpers.Enums
{
    /// <summary>
    /// Statusy podczas transmisji danych poprzez 4P
    /// </summary>
    public enum Transfer4pStatus
    {
        /// <summary>
        /// Only NoResponse, Timeout and InvalidCrc map to an error code in ErrorDetails4P.
        /// </summary>
        TransferStarted,
        Done,
        InvalidCrc,
        NoResponse,
        IvalidStatus,
        Timeout
    }
}
