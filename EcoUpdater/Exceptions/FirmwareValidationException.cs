using System;

namespace EcoUpdater.Exceptions
{
    /// <summary>
    /// Thrown when a firmware or configuration file does not fit the selected device.
    /// </summary>
    public class FirmwareValidationException : Exception
    {
        public FirmwareValidationException(string message) : base(message)
        {
        }
    }
}
