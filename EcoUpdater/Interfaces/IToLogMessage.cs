namespace EcoUpdater.Interfaces
{
    /// <summary>
    /// Interejs wskazujący na możliwość wywołania metody ToLogMessage() w celu logowania obiektu
    /// </summary>
    public interface IToLogMessage
    {
        /// <summary>
        /// Returns a text block ready to be written to the log.
        /// </summary>
        string ToLogMessage();
    }
}
