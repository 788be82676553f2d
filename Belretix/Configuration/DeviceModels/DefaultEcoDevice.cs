using Belretix.Configuration.Enums;

namespace Belretix.Configuration.DeviceModels
{
    /// <summary>
    /// The ids, addresses and waits of DefaultEcoDeviceLowBaud at 115200 baud in every state; the
    /// protocol comes from DefaultDevice (EcoFrame unless ShouldTalkByGazModem).
    /// </summary>
    public class DefaultEcoDevice : DefaultEcoDeviceLowBaud
    {
        public override int[] GetBaudRates(DeviceStateEnum deviceState)
        {
            return new[] { 115200 };
        }

        public override DeviceCommunicationTypeEnum GetCommunicationType(DeviceStateEnum deviceState)
        {
            return ShouldTalkByGazModem ? DeviceCommunicationTypeEnum.GazModem : DeviceCommunicationTypeEnum.EcoFrame;
        }
    }
}
