/*
 * Decides whether firmware built for one device may be written to another, and finds the master of
 * a slave device. The permission checks compare DevID and TargetDevice against the BootModeSingle
 * ids of known device classes, creating fresh instances just to read those ids. GetDeviceMaster
 * reads the shared DevicesContainer from the IoC container.
 */
using Caliburn.Micro;
using Belretix.Configuration.Helpers;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Enums;
using Belretix.Configuration.Models;
using System.Collections.Generic;
using System.Linq;

namespace Belretix.Devices.Helpers
{
	public static class DeviceHelpers
	{
		public static bool PermissionForIncompatible_250R(this FirmwareInfo selectedDeviceInfo,
														  BelretixFirmware readedFirmware)
		{
			ushort selectedDevID = selectedDeviceInfo.DevID;
			ushort readedDevID = readedFirmware.TargetDevice;

			bool result = false;

			ushort EcoMax200_id = new EcoMax200().GetId(DeviceStateEnum.BootModeSingle);
			ushort EcoMax250_id = new EcoMax250R().GetId(DeviceStateEnum.BootModeSingle);
			ushort EcoMax250_FL_id = new EcoMax250R_FL().GetId(DeviceStateEnum.BootModeSingle);
			ushort EcoMax250_W_id = new EcoMax250W().GetId(DeviceStateEnum.BootModeSingle);

			// Only one direction is allowed: an EcoMax200 target may take firmware for any of the
			// three EcoMax250 variants, but not the reverse.
			if (selectedDevID == EcoMax200_id && (readedDevID == EcoMax250_id ||
												  readedDevID == EcoMax250_FL_id ||
												  readedDevID == EcoMax250_W_id))
			{
				result = true;
			}

			return result;
		}

		public static bool PermissionForIncompatible_zenrovia800R2(FirmwareInfo selectedDeviceInfo,
														  BelretixFirmware readedFirmware)
		{
			ushort selectedDevID = selectedDeviceInfo.DevID;
			uint selectedSoftVersion = selectedDeviceInfo.SW_Version;

			ushort readedDevID = readedFirmware.TargetDevice;
			uint? readedSoftVersion = readedFirmware.SW_Version;

			bool result = false;

			ushort SPARK_820X_modA_id = new SPARK_820X_modA().GetId(DeviceStateEnum.BootModeSingle);
			ushort SPARK_820X_panel_id = new SPARK_820X_panel().GetId(DeviceStateEnum.BootModeSingle);
			ushort EcoMaxx800R_modA_id = new EcoMaxx800R_modA().GetId(DeviceStateEnum.BootModeSingle);
			ushort EcoMaxx800R_panel_id = new EcoMaxx800R_panel().GetId(DeviceStateEnum.BootModeSingle);

			uint minVersRequired = 0x5D;

			// Bits 8 to 15 of the version are used. 0x5D07 gives 0x5D, which meets the minimum,
			// while 0x5C07 gives 0x5C and fails.
			ushort selectedDevFrameMinVers = (ushort)((selectedSoftVersion & 0xFF00) >> 8);
			// When the firmware has no version this is null, so the lifted comparisons below are
			// false and the first two branches cannot grant permission.
			ushort? readedDevFrameMinVers = (ushort?)((readedSoftVersion & 0xFF00) >> 8);

			// Swaps are allowed both ways between matching SPARK_820X and EcoMaxx800R parts, and
			// the version checked is always the one on the EcoMaxx800R side.
			if (selectedDevID == SPARK_820X_modA_id && readedDevID == EcoMaxx800R_modA_id && readedDevFrameMinVers >= minVersRequired)
			{
				result = true;
			}
			else if (selectedDevID == SPARK_820X_panel_id && readedDevID == EcoMaxx800R_panel_id && readedDevFrameMinVers >= minVersRequired)
			{
				result = true;
			}
			else if (selectedDevID == EcoMaxx800R_modA_id && readedDevID == SPARK_820X_modA_id && selectedDevFrameMinVers >= minVersRequired)
			{
				result = true;
			}
			else if (selectedDevID == EcoMaxx800R_panel_id && readedDevID == SPARK_820X_panel_id && selectedDevFrameMinVers >= minVersRequired)
			{
				result = true;
			}

			return result;
		}

		public static bool CompareInvertedProcessorSignature(this FirmwareInfo selectedDeviceInfo,
															 BelretixFirmware readedFirmware)
		{
			byte[] firmwareMasterSignature = readedFirmware.Signature;
			byte[] firmwareSlaveSignature = selectedDeviceInfo.DevSignature;

			List<byte> masterSignature = new List<byte>(firmwareMasterSignature);
			List<byte> slaveSignature = new List<byte>(firmwareSlaveSignature);

			// The device signature is reversed first. For example, device {0x03,0x02,0x01,0x00}
			// and firmware {0x00,0x01,0x02,0x03} both reduce to 01 02 03 once the outer zero bytes
			// are stripped.
			slaveSignature.Reverse();

			while (masterSignature.Count > 0 && masterSignature[0] == 0)
				masterSignature.RemoveAt(0);

			while (slaveSignature.Count > 0 && slaveSignature[0] == 0)
				slaveSignature.RemoveAt(0);

			while (masterSignature.Count > 0 && masterSignature[masterSignature.Count - 1] == 0)
				masterSignature.RemoveAt(masterSignature.Count - 1);

			while (slaveSignature.Count > 0 && slaveSignature[slaveSignature.Count - 1] == 0)
				slaveSignature.RemoveAt(slaveSignature.Count - 1);

			// An empty device signature never matches, even when the firmware signature is empty
			// too.
			if (slaveSignature.Count == 0 || !(masterSignature.Count == slaveSignature.Count))
				return false;

			bool result = true;

			for (int i = 0; i < masterSignature.Count; i++)
			{
				if (masterSignature[i] != slaveSignature[i])
				{
					result = false;
					break;
				}
			}

			// On a mismatch the firmware bytes are reversed and compared again, so a match in
			// either byte order returns true.
			if (!result)
			{
				result = true;
				masterSignature.Reverse();

				for (int i = 0; i < masterSignature.Count; i++)
				{
					if (masterSignature[i] != slaveSignature[i])
					{
						result = false;
						break;
					}
				}
			}

			return result;
		}

		public static DefaultDevice GetDeviceMaster(DefaultDevice searchedDevice)
		{
			// A master gets null straight away. Otherwise the first device holding a non-null
			// slave with the same DevID is returned. AllDevicesForSpeed builds a new merged
			// dictionary on each access.
			if (searchedDevice?.IsMaster ?? false)
				return null;

			foreach (var speed in IoC.Get<DevicesContainer>().AllDevicesForSpeed)
				foreach (var device in speed.Value)
					foreach (var slave in device.SlaveDevices)
						if (slave != null && slave.FirmwareInfo.DevID == searchedDevice.FirmwareInfo.DevID)
							return device;

			return null;
		}
	}
}
