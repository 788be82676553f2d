/*
 * Represents a device found at an address but not otherwise identified. It keeps the address and a
 * normal/boot id pair derived from one id, and names itself from them. GetAddress and GetId answer
 * per DeviceStateEnum and use fixed values for the other states.
 */
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Enums;
using Belretix.Devices.Enums;
using System;

namespace Belretix.Devices.DeviceModels
{
	public class UnknownDevice : DefaultEcoDevice
	{
		private const string BASE_NAME = "UnknownDevice";

		private ushort _idNormalModeSingle = 0;
		private ushort _idBootModeSingle = 0;
		private byte _address = 0xFF;

		public UnknownDevice()
		{
			this.Name = BASE_NAME;
		}

		public UnknownDevice(ushort id, byte address, DeviceStateEnum deviceStateEnum)
		{
			this._address = address;

			// Runs after _address is set, because the name is built from it.
			UpdateDeviceName(id);
			SetDeviceId(deviceStateEnum, id);

			this.DeviceState = deviceStateEnum;
			this.WorksWith4P = true;
		}

		public override byte GetAddress(DeviceStateEnum deviceState)
		{
			if (deviceState == DeviceStateEnum.NormalModeSingle)
				return this._address;

			else if (deviceState == DeviceStateEnum.NormalModeAll)
				return this._address;

			else if (deviceState == DeviceStateEnum.BootModeSingle)
				return 237;

			else if (deviceState == DeviceStateEnum.BootModeAll)
				return 237;

			else
				return 255;
		}

		public override ushort GetId(DeviceStateEnum deviceState)
		{
			if (deviceState == DeviceStateEnum.NormalModeSingle)
				return this._idNormalModeSingle;

			else if (deviceState == DeviceStateEnum.BootModeSingle)
				return this._idBootModeSingle;

			else if (deviceState == Configuration.Enums.DeviceStateEnum.NormalModeAll)
				return 255;

			else if (deviceState == Configuration.Enums.DeviceStateEnum.BootModeAll)
				return 255;

			else
				return 255;
		}

		private void SetDeviceId(Configuration.Enums.DeviceStateEnum deviceState, ushort id)
		{
			// The two ids differ by one, and the boot id is the lower. Id 0x10 in NormalModeSingle
			// gives boot id 0x0F, and id 0 gives boot id 0xFFFF through ushort wraparound. Other
			// states leave both ids at zero.
			if (deviceState == Configuration.Enums.DeviceStateEnum.NormalModeSingle)
			{
				this._idNormalModeSingle = id;
				this._idBootModeSingle = (ushort)(id - 1);
			}
			else if (deviceState == Configuration.Enums.DeviceStateEnum.BootModeSingle)
			{
				this._idNormalModeSingle = (ushort)(id + 1);
				this._idBootModeSingle = id;
			}
		}

		private void UpdateDeviceName(ushort id)
		{
			// Enum.TryParse accepts any numeric string, so it succeeds even for undefined values.
			// An undefined value prints as digits, which isParsable detects, and the address then
			// falls back to hex. For id 0x0A and an undefined address 0x1F the name is
			// UnknownDevice_0A_1F.
			bool isKnownAddress = Enum.TryParse(this._address.ToString(), out DeviceTypesForAddressesEnum knownAddress);
			bool isParsable = int.TryParse(knownAddress.ToString(), out _);

			string address = ((isKnownAddress) && (!isParsable)) ? knownAddress.ToString() : this._address.ToString("X2");

			this.Name = $"{BASE_NAME}_{id.ToString("X2")}_{address}";
		}
	}
}
