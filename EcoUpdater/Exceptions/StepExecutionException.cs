using System;

namespace EcoUpdater.Exceptions
{
    /// <summary>
    /// Reports the name of an update step that did not finish.
    /// </summary>
    public class StepExecutionException : Exception
    {
        public StepExecutionException(string message) : base(message)
        {
        }
    }
}
