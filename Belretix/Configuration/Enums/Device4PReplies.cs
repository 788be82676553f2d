namespace Belretix.Configuration.Enums
{
    /// <summary>
    /// First data byte of a Transfer4P reply besides the error codes of ErrosCode4PEnum (1 to 13).
    /// </summary>
    public enum Device4PReplies
    {
        Ok = 0,
        WaitForDevice = 0x0E
    }
}
