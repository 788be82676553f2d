namespace EcoUpdater.Helpers.Enums
{
    /// <summary>
    /// Enum przechowujący dane o dostępnych skrótach klawiaturowych
    /// </summary>
    public enum ShortcutsEnum
    {
        /// <summary>
        /// Skrót do pokazania okna po wpisaniu hasła
        /// </summary>
        DisplayPasswordBox
    }
}
