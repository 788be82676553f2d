/*
 * A placeholder profile named "Undefined device". It reports ID 0xFFFF in every state, offers
 * 115200 and 19200 baud, and keeps the addressing of DefaultEcoKomDevice.
 */
using Belretix.Configuration.Enums;

namespace Belretix.Configuration.DeviceModels
{
    public class EmptyDevice : DefaultEcoKomDevice
    {
        private DefaultDevice _baseDevice;

        public EmptyDevice(DefaultDevice baseDevice)
        {
            this._baseDevice = baseDevice;
            Name = "Undefined device";
        }

        public override ushort GetId(DeviceStateEnum deviceState)
        {
            return ushort.MaxValue;
        }

        public override int[] GetBaudRates(DeviceStateEnum deviceState)
        {
            return new int[] { 115200, 19200 };
        }
    }
}
