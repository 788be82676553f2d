namespace EcoUpdater.Helpers.Enums
{
    /// <summary>
    /// Enum przechowujący dane potrzebne do nawigacji
    /// </summary>
    public enum NavigationModeEnum
    {
        /// <summary>
        /// Nawigacja wyłączona
        /// </summary>
        None,
        /// <summary>
        /// Nawigacja Next włączona
        /// </summary>
        Next,
        /// <summary>
        /// Nawigacja Previous włączona
        /// </summary>
        Previous,
        /// <summary>
        /// Nawigacja Last włączona
        /// </summary>
        Last,
        /// <summary>
        /// Nawigacja First włączona
        /// </summary>
        First
    }
}
