using System;
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using Belretix.Configuration.Enums;
using Belretix.Configuration.Models;
using Belretix.Devices.DeviceModels;
using Belretix.Devices.Models;

namespace Belretix.Configuration.DeviceModels
{
    /// <summary>
    /// Base of every device model: what the device list file sets, what the device reported and
    /// the ids, addresses and speeds each state uses.
    /// </summary>
    public abstract class DefaultDevice
    {
        /// <summary>Length of one FirmwareInfo block in a GetHwSwVersion reply.</summary>
        public const int FirmwareInfoLength = 32;

        /// <summary>Length of the GazModem address header before the FirmwareInfo block.</summary>
        public const int GazModemHeaderLength = 5;

        public string Name { get; set; }
        public FirmwareInfo FirmwareInfo { get; set; }
        public DeviceStateEnum DeviceState { get; set; }
        public bool IsMaster { get; set; }
        public List<DefaultDevice> SlaveDevices { get; set; } = new List<DefaultDevice>();

        public int ExtraTimeBeforeUpdate { get; set; }
        public int ExtraTimeAfterUpdate { get; set; }
        public bool EreaseConfigurationAvailable { get; set; } = true;
        public byte StructVersion { get; set; } = 1;

        public UInt16 DevIDFromHexCrypt { get; set; }
        public UInt16 AddressFromHexCrypt { get; set; }
        public int BaudrateFromHexCrypt { get; set; }
        public UInt16 IdEmptyFromHexCrypt { get; set; }

        public bool WorksWith4P { get; set; }
        public Device4PDetails Device4PDetails { get; set; }

        public ReadedConfigDescription ConfigurationBeforeUpdate { get; set; }
        public ReadedConfigDescription ConfigurationAfterUpdate { get; set; }
        public ReadedConfigDescription ConfigurationFromFile { get; set; }

        /// <summary>
        /// Set for devices that must be reached through the gas modem (DevID 0xa6).
        /// </summary>
        public bool ShouldTalkByGazModem { get; set; }

        public string HwVersionDisplay => ParseHwVersion();

        public abstract UInt16 GetId(DeviceStateEnum deviceState);

        /// <summary>
        /// The boot id, the one a firmware file's TargetDevice names.
        /// </summary>
        public UInt16 GetId()
        {
            return GetId(DeviceStateEnum.BootModeSingle);
        }

        public abstract byte GetAddress(DeviceStateEnum deviceState);

        public abstract byte GetServiceAddress(DeviceStateEnum deviceState);

        public abstract int[] GetBaudRates(DeviceStateEnum deviceState);

        public abstract UInt16 GetIdEmpty(DeviceStateEnum deviceState);

        public virtual DeviceCommunicationTypeEnum GetCommunicationType(DeviceStateEnum deviceState)
        {
            return ShouldTalkByGazModem ? DeviceCommunicationTypeEnum.GazModem : DeviceCommunicationTypeEnum.EcoFrame;
        }

        /// <summary>
        /// The password sent with loader-mode and version requests: the boot id the loader answers to.
        /// </summary>
        public virtual UInt16 GetPassword()
        {
            return GetId(DeviceStateEnum.BootModeSingle);
        }

        /// <summary>
        /// Fills FirmwareInfo, and a master's SlaveDevices, from the data of a GetHwSwVersion reply
        /// and returns this device. Bytes after the layout (CRC, end byte) are ignored.
        /// Layout, little-endian, FirmwareInfo's members in their order (32 bytes):
        /// 0 StructVersion (1), 1 HW_Version (4), 5 SW_Version (4), 9 SW date (8, DateTime.ToBinary,
        /// shown in the current culture), 17 SW_MinVersion (2), 19 SW_MaxVersion (2),
        /// 21 DevSignature (4), 25 DevID (2, the boot id), 27 BootVersion (2), 29 DevAddress (1),
        /// 30 ProtocolID (1), 31 Reserved (1).
        /// A master follows it with a slave count (1) and one such block per slave.
        /// Over GazModem the reply starts with a 5-byte header: network (2), reserved (1) and the
        /// DevID (2) that GazModemFrame reads the frame id from.
        /// </summary>
        public virtual DefaultDevice ReadDeviceInformation(List<byte> data)
        {
            int offset = GetCommunicationType(DeviceState) == DeviceCommunicationTypeEnum.GazModem ? GazModemHeaderLength : 0;
            FirmwareInfo = ParseFirmwareInfo(data, offset);
            offset += FirmwareInfoLength;

            if (IsMaster)
            {
                SlaveDevices = new List<DefaultDevice>();
                int slavesCount = data[offset++];
                var knownDevices = IoC.Get<DevicesContainer>().AllDevices;
                for (int i = 0; i < slavesCount; i++, offset += FirmwareInfoLength)
                {
                    var slaveInfo = ParseFirmwareInfo(data, offset);
                    var known = knownDevices.FirstOrDefault(d => d.GetId() == slaveInfo.DevID);
                    var slave = known != null ? (DefaultDevice)known.MemberwiseClone() : new UnknownDevice(slaveInfo.DevID, slaveInfo.DevAddress, DeviceStateEnum.BootModeSingle);
                    slave.FirmwareInfo = slaveInfo;
                    slave.SlaveDevices = new List<DefaultDevice>();
                    SlaveDevices.Add(slave);
                }
            }

            return this;
        }

        private static FirmwareInfo ParseFirmwareInfo(List<byte> data, int offset)
        {
            byte[] block = data.GetRange(offset, FirmwareInfoLength).ToArray();
            return new FirmwareInfo()
            {
                StructVersion = block[0],
                HW_Version = BitConverter.ToUInt32(block, 1),
                SW_Version = BitConverter.ToUInt32(block, 5),
                SW_DateTime = DateTime.FromBinary(BitConverter.ToInt64(block, 9)).ToString(System.Threading.Thread.CurrentThread.CurrentCulture),
                SW_MinVersion = BitConverter.ToUInt16(block, 17),
                SW_MaxVersion = BitConverter.ToUInt16(block, 19),
                DevSignature = block.Skip(21).Take(4).ToArray(),
                DevID = BitConverter.ToUInt16(block, 25),
                BootVersion = BitConverter.ToUInt16(block, 27),
                DevAddress = block[29],
                ProtocolID = block[30],
                Reserved = block[31]
            };
        }

        /// <summary>
        /// Wide values split as 4.4.8 bits (0x1203 gives "1.2.3"), one-byte values as nibbles
        /// (0x12 gives "1.2").
        /// </summary>
        public virtual string ParseHwVersion()
        {
            uint hw = FirmwareInfo.HW_Version;
            if (hw > 0xff)
                return $"{(hw & 0xF000) >> 12}.{(hw & 0x0F00) >> 8}.{hw & 0x00FF}";
            return $"{(hw & 0xF0) >> 4}.{hw & 0x0F}";
        }

        /// <summary>
        /// High byte and low byte, e.g. 0x0203 gives "2.3".
        /// </summary>
        public virtual string ParseSwVersion()
        {
            return $"{FirmwareInfo.SW_Version >> 8}.{FirmwareInfo.SW_Version & 0xFF}";
        }

        /// <summary>
        /// The configuration's software version as ParseSwVersion shows it, with its structure
        /// version.
        /// </summary>
        public virtual string ParseConfVersion(BelretixConfiguration configuration)
        {
            return $"{configuration.SW_Version >> 8}.{configuration.SW_Version & 0xFF} ({configuration.ConfigStructureVersion})";
        }
    }
}
