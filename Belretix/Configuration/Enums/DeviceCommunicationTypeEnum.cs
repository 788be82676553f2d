/*
 * Framing choice: GazModem is 0, the default value; EcoFrame is 1.
 */
namespace Belretix.Configuration.Enums
{
    public enum DeviceCommunicationTypeEnum
    {
        GazModem,
        EcoFrame
    }
}
