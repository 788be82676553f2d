namespace EcoUpdater.Helpers.Enums
{
    /// <summary>
    /// Enum określający status poszczególnych kroków w procecji aktualizacji
    /// </summary>
    public enum StepStatusEnum
    {
        /// <summary>
        /// Lifecycle of one update step, from not started to a final done, failed or canceled.
        /// </summary>
        NotStarted,
        InProgress,
        Done,
        Failed,
        Canceled
    }

}
