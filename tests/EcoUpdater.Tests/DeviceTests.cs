/*
 * Tests device rules and parsers without hardware. It covers which incompatible firmware a device
 * may still take, how processor signatures are compared, how a master is found, how detected and
 * searched device lists merge, and how configuration descriptions, 4P headers and GetHwSwVersion
 * replies are decoded. Small helpers build FirmwareInfo and BelretixFirmware values. WithContainer
 * swaps the DevicesContainer that IoC hands out, so that code looking up devices through IoC sees
 * the test's own container and no other test's container.
 */
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Enums;
using Belretix.Configuration.Models;
using Belretix.Devices.DeviceModels;
using Belretix.Devices.Helpers;
using Belretix.Devices.Models;
using Caliburn.Micro;
using EcoUpdater.Tests.Helpers;
using Xunit;

namespace EcoUpdater.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// Builds FirmwareInfo as a device would report it. The version defaults to 0 and the
        /// signature to null.
        /// </summary>
        private static FirmwareInfo Info(ushort devId, uint sw = 0, byte[] signature = null)
        {
            return new FirmwareInfo { DevID = devId, SW_Version = sw, DevSignature = signature };
        }

        /// <summary>
        /// Builds firmware in memory with only a target device and a software version. It has no
        /// signature or verification data.
        /// </summary>
        private static BelretixFirmware Firmware(ushort target, uint sw = 0)
        {
            return new BelretixFirmware { TargetDevice = target, SW_Version = sw };
        }

        /// <summary>
        /// The signature reaches BelretixFirmware only through a loaded file, so a PFI v3 file with
        /// one byte at address 0 is written and read back.
        /// </summary>
        private static BelretixFirmware SignedFirmware(params byte[] signature)
        {
            var firmware = new BelretixFirmware();
            firmware.LoadFile(PfiWriter.Save(PfiWriter.Pfi(3, 2, new[] { (0u, new byte[] { 0 }) }, signature)));
            return firmware;
        }

        /// <summary>
        /// Any IoC request for DevicesContainer returns the given container, and every other type
        /// still goes to the previous resolver. The finally block puts that resolver back even when
        /// an assertion inside fails.
        /// </summary>
        private static void WithContainer(DevicesContainer container, Action action)
        {
            var previous = IoC.GetInstance;
            IoC.GetInstance = (type, key) => type == typeof(DevicesContainer) ? container : previous(type, key);
            try
            {
                action();
            }
            finally
            {
                IoC.GetInstance = previous;
            }
        }

        /// <summary>A FirmwareInfo block of a GetHwSwVersion reply (layout in DefaultDevice).</summary>
        private static byte[] Block(ushort devId, byte address, uint sw)
        {
            // Only the software version, date, DevID and address vary. The fixed bytes come out as
            // HW version 0x1203, maximum version 0xFFFF, signature 1E 98 42 00 and boot version 7,
            // as MasterReplyFillsFirmwareInfoAndSlaves checks. The multi-byte values are in the
            // machine's byte order through BitConverter.
            var block = new List<byte> { 1, 0x03, 0x12, 0, 0 };
            block.AddRange(BitConverter.GetBytes(sw));
            block.AddRange(BitConverter.GetBytes(new DateTime(2021, 3, 4).ToBinary()));
            block.AddRange(new byte[] { 0, 0, 0xFF, 0xFF, 0x1E, 0x98, 0x42, 0x00 });
            block.AddRange(BitConverter.GetBytes(devId));
            block.AddRange(new byte[] { 0x07, 0, address, 1, 0 });
            return block.ToArray();
        }

        [Fact]
        public void Only200TakesThe250Firmwares()
        {
            foreach (var ecoMax250 in new DefaultDevice[] { new EcoMax250R(), new EcoMax250R_FL(), new EcoMax250W() })
            {
                // A device reporting the ecoMAX200 id may take each 250 firmware, while a 250
                // device may not take the 200 firmware.
                Assert.True(Info(new EcoMax200().GetId()).PermissionForIncompatible_250R(Firmware(ecoMax250.GetId())));
                Assert.False(Info(ecoMax250.GetId()).PermissionForIncompatible_250R(Firmware(new EcoMax200().GetId())));
            }
        }

        [Fact]
        public void Spark820XAndEcoMaxx800RCrossFromFrameVersion5D()
        {
            var pairs = new (DefaultDevice Spark, DefaultDevice EcoMaxx)[]
            {
                (new SPARK_820X_modA(), new EcoMaxx800R_modA()), (new SPARK_820X_panel(), new EcoMaxx800R_panel())
            };
            foreach (var (spark, ecoMaxx) in pairs)
            {
                // The frame version is the software version's second byte, of the side running 800R firmware.
                Assert.True(DeviceHelpers.PermissionForIncompatible_zenrovia800R2(Info(spark.GetId()), Firmware(ecoMaxx.GetId(), 0x5D00)));
                // 0x5CFF has 0x5C in that byte, one below 0x5D, so it is refused even though its
                // low byte is as large as possible.
                Assert.False(DeviceHelpers.PermissionForIncompatible_zenrovia800R2(Info(spark.GetId()), Firmware(ecoMaxx.GetId(), 0x5CFF)));
                Assert.True(DeviceHelpers.PermissionForIncompatible_zenrovia800R2(Info(ecoMaxx.GetId(), 0x5D00), Firmware(spark.GetId())));
                Assert.False(DeviceHelpers.PermissionForIncompatible_zenrovia800R2(Info(ecoMaxx.GetId(), 0x5CFF), Firmware(spark.GetId())));
                // A file with no software version has no frame version to allow it.
                Assert.False(DeviceHelpers.PermissionForIncompatible_zenrovia800R2(Info(spark.GetId()), new BelretixFirmware { TargetDevice = ecoMaxx.GetId() }));
            }
            // A mod A device never crosses to a panel firmware, even at frame version 0x5D.
            Assert.False(DeviceHelpers.PermissionForIncompatible_zenrovia800R2(Info(new SPARK_820X_modA().GetId()), Firmware(new EcoMaxx800R_panel().GetId(), 0x5D00)));
        }

        [Fact]
        public void SignaturesCompareWithoutZeroPaddingInEitherOrder()
        {
            // A device reports its signature reversed.
            var device = Info(0, signature: new byte[] { 0x00, 0x42, 0x98, 0x1E });
            Assert.True(device.CompareInvertedProcessorSignature(SignedFirmware(0x1E, 0x98, 0x42, 0x00)));
            // The same order also matches.
            Assert.True(device.CompareInvertedProcessorSignature(SignedFirmware(0x00, 0x42, 0x98, 0x1E)));
            // Here the zero sits at the other end. With zeros dropped, 42 98 1E reversed equals 1E
            // 98 42.
            Assert.True(Info(0, signature: new byte[] { 0x42, 0x98, 0x1E, 0x00 }).CompareInvertedProcessorSignature(SignedFirmware(0x1E, 0x98, 0x42, 0x00)));
            // One changed byte, 0x43 instead of 0x42, breaks the match.
            Assert.False(device.CompareInvertedProcessorSignature(SignedFirmware(0x1E, 0x98, 0x43, 0x00)));
            // An all-zero signature matches nothing, not even another all-zero one.
            Assert.False(Info(0, signature: new byte[4]).CompareInvertedProcessorSignature(SignedFirmware(0, 0, 0, 0)));
        }

        [Fact]
        public void DeviceMasterIsTheOneListingTheDevId()
        {
            var master = new EcoMaxx800R_modA { FirmwareInfo = Info(54) };
            // The master lists DevID 55 among its slaves.
            master.SlaveDevices.Add(new EcoMaxx800R_panel { FirmwareInfo = Info(55) });
            var container = new DevicesContainer();
            // Only the detected list at 115200 holds the master; the searched lists stay empty.
            container.DevicesDetectedForSpeed[115200] = new List<DefaultDevice> { master };

            WithContainer(container, () =>
            {
                // A separate panel instance with DevID 55 still finds the master, so the match
                // goes by DevID and not by object.
                Assert.Same(master, DeviceHelpers.GetDeviceMaster(new EcoMaxx800R_panel { FirmwareInfo = Info(55) }));
                // No master lists DevID 2.
                Assert.Null(DeviceHelpers.GetDeviceMaster(new EcoMax200 { FirmwareInfo = Info(2) }));
                // A master gets none, even with a DevID that a master lists.
                Assert.Null(DeviceHelpers.GetDeviceMaster(new EcoMaxx800R_modA { FirmwareInfo = Info(55) }));
            });
        }

        [Fact]
        public void AllDevicesForSpeedAddsSearchedDevicesByName()
        {
            var container = new DevicesContainer();
            var detected = new EcoMax200();
            var other = new EcoMax250R();
            var slow = new EcoMax250W();
            container.DevicesDetectedForSpeed[115200] = new List<DefaultDevice> { detected };
            // The new EcoMax200 has the same name as the detected one, so the result below leaves
            // it out.
            container.DevicesSearchedForSpeed[115200] = new List<DefaultDevice> { new EcoMax200(), other };
            container.DevicesSearchedForSpeed[19200] = new List<DefaultDevice> { slow };

            var all = container.AllDevicesForSpeed;
            // Detected devices come first, followed by searched devices whose names are not yet
            // present.
            Assert.Equal(new DefaultDevice[] { detected, other }, all[115200]);
            // A speed with only searched devices still appears in the result.
            Assert.Equal(new DefaultDevice[] { slow }, all[19200]);
            // The detected lists stay as they were.
            Assert.Equal(new DefaultDevice[] { detected }, container.DevicesDetectedForSpeed[115200]);
        }

        [Fact]
        public void ConfigDescriptionSortsParameterIds()
        {
            // structure 1, device 0x0136, parameters 7, 2 profiles, names 0, FL size 5, PPC 1, UPC 1,
            // NP1 1, NP2 1, NP4 1, then the ids in that order
            var data = new byte[] { 1, 0x36, 0x01, 7, 2, 0, 5, 1, 1, 1, 1, 1, 0x0A, 0, 0x0B, 0, 0x0C, 0, 0x0D, 0, 0x0E, 0 };
            // The bytes 0x36 0x01 give device id 0x0136, low byte first. The five counts of 1
            // split the ids 0x0A to 0x0E one each.
            var description = new ReadedConfigDescription(data);

            Assert.Equal(0x0136, description.DeviceId);
            Assert.Equal(7, description.ParametersVersion);
            Assert.Equal(new ushort[] { 0x0A, 0x0B }, description.EditableParameters.Select(p => p.ParamId));
            // Of the two editable ids, 0x0B is the common one. 0x0A is the per-profile one found
            // in each profile below.
            Assert.Equal(new ushort[] { 0x0B }, description.CommonParameters.Select(p => p.ParamId));
            Assert.Equal(new[] { "C:DefaultParameter", "D:Default2BParameter", "E:Default4BParameter" },
                description.NonEditableParameters.Select(p => $"{p.ParamId:X}:{p.GetType().Name}"));
            Assert.Equal(2, description.Profiles.Count);
            Assert.All(description.Profiles, profile =>
            {
                Assert.Equal(new ushort[] { 0x0A }, profile.Data.Select(p => p.ParamId));
                Assert.Equal(3, profile.Reserved.Length);
            });
        }

        [Fact]
        public void Device4PDetailsReadsItsHeader()
        {
            // Byte 0 is the version. 00 01 gives a frame size of 0x100, high byte first. 0C and
            // seven zeros form the mask. 00 00 01 00 gives 0x10000, high byte first. E8 03 gives
            // 0x03E8 = 1000, low byte first. The last byte 5 is the repeat count.
            var details = new Device4PDetails(new byte[] { 2, 0x00, 0x01, 0x0C, 0, 0, 0, 0, 0, 0, 0, 0x00, 0x00, 0x01, 0x00, 0xE8, 0x03, 5 });

            Assert.Equal(2, details.ProtocolVersion);
            Assert.Equal(0x100, details.FrameSize);
            // 0x0C is binary 1100, so bits 2 and 3 are set.
            Assert.Equal(new[] { 2, 3 }, Enumerable.Range(0, details.Mask.Count).Where(i => details.Mask[i]));
            Assert.Equal(0x10000u, details.MaxFileSize);
            Assert.Equal(1000, details.Timeout);
            Assert.Equal(5, details.Repeats);
        }

        [Fact]
        public void UnknownDeviceIsNamedAfterIdAndKnownAddress()
        {
            // Address 0x50 is named "panel". Any other address, as in the next line, appears as
            // two hex digits.
            Assert.Equal("UnknownDevice_1A_panel", new UnknownDevice(0x1A, 0x50, DeviceStateEnum.BootModeSingle).Name);
            Assert.Equal("UnknownDevice_1A_05", new UnknownDevice(0x1A, 0x05, DeviceStateEnum.BootModeSingle).Name);
        }

        [Fact]
        public void MasterReplyFillsFirmwareInfoAndSlaves()
        {
            var panel = new EcoMaxx800R_panel();
            var container = new DevicesContainer();
            // The panel in AllDevices lets the parser recognise DevID 55. The slave it builds is
            // still a new instance, as NotSame checks below.
            container.AllDevices.Add(panel);
            // master block, slave count, two slave blocks, then CRC and end byte
            var reply = Block(54, 0x45, 0x5D12).Concat(new byte[] { 2 }).Concat(Block(55, 0x50, 0x0102))
                .Concat(Block(0x77, 0x50, 0x0304)).Concat(new byte[] { 0xB9, 0x16 }).ToList();
            var master = new EcoMaxx800R_modA();

            // ReadDeviceInformation returns the device it was called on and fills it in place.
            WithContainer(container, () => Assert.Same(master, master.ReadDeviceInformation(reply)));

            var info = master.FirmwareInfo;
            Assert.Equal((0x1203u, 0x5D12u, (ushort)0xFFFF), (info.HW_Version, info.SW_Version, info.SW_MaxVersion));
            Assert.Equal(new byte[] { 0x1E, 0x98, 0x42, 0x00 }, info.DevSignature);
            Assert.Equal((54, 7, 0x45), (info.DevID, info.BootVersion, info.DevAddress));
            // Slaves keep the order of the blocks in the reply.
            var known = Assert.IsType<EcoMaxx800R_panel>(master.SlaveDevices[0]);
            Assert.NotSame(panel, known);
            Assert.Equal((55, 0x0102u), (known.FirmwareInfo.DevID, known.FirmwareInfo.SW_Version));
            var unknown = Assert.IsType<UnknownDevice>(master.SlaveDevices[1]);
            // DevID 0x77 matches no known device, so it becomes an UnknownDevice named from its id
            // and its panel address 0x50.
            Assert.Equal("UnknownDevice_77_panel", unknown.Name);
            Assert.Equal(0x0304u, unknown.FirmwareInfo.SW_Version);
            // The slave count byte 2 gives exactly two slaves.
            Assert.Equal(2, master.SlaveDevices.Count);
        }
    }
}
