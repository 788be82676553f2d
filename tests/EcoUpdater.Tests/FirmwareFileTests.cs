/*
 * Checks the reading of firmware (PFI) and configuration (PFC) files written by PfiWriter. It
 * covers the header fields of versions 3 and 4, the file mask, the verification range and data,
 * and the paged segments. A byte changed in the body or the header makes loading fail. An unknown
 * file signature is refused, and a configuration file keeps the PFC sections with their subtypes.
 * The last two tests pin CRC-16/CCITT and CRC-24 Xmega to known values. Each loaded file comes
 * from PfiWriter.Save, so the loaders run on real files.
 */
using System.Security.Cryptography;
using System.Text;
using Belretix.Configuration.Enums;
using Belretix.Configuration.Helpers;
using Belretix.Configuration.Models;
using EcoUpdater.Tests.Helpers;
using Xunit;

namespace EcoUpdater.Tests
{
    public class FirmwareFileTests
    {
        /// <summary>
        /// Code at 0x0000 and Tail at 0x0100 leave the gap 0x0006 to 0x00FF, which the verification
        /// CRC counts as 0xFF.
        /// </summary>
        private static readonly byte[] Code = { 0x0C, 0x94, 0x5C, 0x00, 0x0C, 0x94 };
        private static readonly byte[] Tail = { 0xAA, 0xBB };
        private static readonly byte[] Signature = { 0x1E, 0x98, 0x42, 0x00 };
        private static readonly DateTime Date = new DateTime(2021, 3, 4, 5, 6, 7);

        private static byte[] Pfi(int version, uint hw, uint sw)
        {
            // The range (0, 0x101) runs from Code's first byte to Tail's last byte at 0x101.
            return PfiWriter.Pfi(version, 0x36, new[] { (0x0000u, Code), (0x0100u, Tail) }, Signature, hw, sw, Date, (0, 0x101));
        }

        private static BelretixFirmware Load(string path)
        {
            var firmware = new BelretixFirmware();
            firmware.LoadFile(path);
            return firmware;
        }

        [Fact]
        public void FirmwareLoadsPfiV3AndV4()
        {
            var v3Path = PfiWriter.Save(Pfi(3, 0x0102, 0x12), PfiWriter.Pfc(2, 0x36, 0x0102, new byte[] { 1, 2, 3 }));
            var v3 = Load(v3Path);
            Assert.Equal(0x0102u, v3.HW_Version);
            // A one-byte software version is a major version.
            Assert.Equal(0x1200u, v3.SW_Version);
            // PFI v3 and PFC v2
            Assert.Equal(new[] { 2, 5 }, Enumerable.Range(0, 64).Where(i => v3.FileMask[i]));
            // FileData holds the whole file as read from disk, not only the firmware record.
            Assert.Equal(File.ReadAllBytes(v3Path), v3.FileData);

            // v4 stores the target as the boot id + 1 and 3-byte big-endian versions.
            var v4 = Load(PfiWriter.Save(Pfi(4, 0x010203, 0x5D1203)));
            Assert.Equal(0x010203u, v4.HW_Version);
            Assert.Equal(0x5D1203u, v4.SW_Version);
            Assert.Equal(new[] { 3 }, Enumerable.Range(0, 64).Where(i => v4.FileMask[i]));
            // A configuration record may come first; the firmware record is read where it starts.
            var afterPfc = Load(PfiWriter.Save(PfiWriter.Pfc(2, 0x36, 0x0102, new byte[] { 1, 2, 3 }), Pfi(3, 0x0102, 0x12)));

            foreach (var firmware in new[] { v3, v4, afterPfc })
            {
                Assert.Equal(0x36, firmware.TargetDevice);
                Assert.Equal(Signature, firmware.Signature);
                Assert.Equal(Date, firmware.SW_Date);
                Assert.Equal(VerificationDataTypeEnum.CRC_16, firmware.Verification.VerificationType);
                Assert.Equal((0u, 0x101u), (firmware.Verification.VerStartAddr, firmware.Verification.VerEndAddr));
                // CRC over Code, 0xFF up to 0x100, Tail
                Assert.Equal(new byte[] { 0xEA, 0x46 }, firmware.Verification.VerificationData);
                Assert.Equal(new[] { "0:0C945C000C94:13AE", "100:AABB:A96F" },
                    firmware.PagedFirmware.Select(s => $"{s.Address:X}:{Convert.ToHexString(s.Data.ToArray())}:{s.DataChecksum:X4}"));
            }
        }

        [Fact]
        public void ChangedByteMakesFileCorrupted()
        {
            var pfi = Pfi(3, 0x0102, 0x0304);
            var changedData = (byte[])pfi.Clone();
            // [^33] is the last byte before the 32-byte SHA-256 at the end, so the body changes
            // while the stored hash does not.
            changedData[^33] ^= 1;
            // A changed signature under a recomputed SHA-256 is caught by the header CRC.
            var changedHeader = (byte[])pfi.Clone();
            changedHeader[12] ^= 1;
            // The hash is recomputed over everything but the last 32 bytes and written there, so
            // only the header CRC is left to catch the change.
            SHA256.HashData(changedHeader.AsSpan(0, pfi.Length - 32)).CopyTo(changedHeader, pfi.Length - 32);

            foreach (var bytes in new[] { changedData, changedHeader })
                Assert.Equal("File is corrupted", Assert.Throws<InvalidOperationException>(() => Load(PfiWriter.Save(bytes))).Message);
        }

        [Fact]
        public void UnknownFileSignatureIsRefused()
        {
            var bytes = Pfi(3, 0x0102, 0x0304);
            // This overwrites one byte of the leading file signature and leaves the rest of the
            // file intact.
            bytes[2] = (byte)'X';
            Assert.Equal("Unknown file format", Assert.Throws<InvalidOperationException>(() => Load(PfiWriter.Save(bytes))).Message);
        }

        [Fact]
        public void ConfigurationLoadsPfcSectionsWithSubtypes()
        {
            var general = new byte[] { 0, 0x36, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0 };
            var actual = PfiWriter.Items(0x36, 1, (0x70, new byte[] { 5, 6 }));
            var configuration = new BelretixConfiguration();
            configuration.LoadFile(PfiWriter.Save(Pfi(3, 0x0102, 0x0304), PfiWriter.Pfc(2, 0x36, 0x0102, general), PfiWriter.Pfc(5, 0x36, 0x0203, actual)));

            // The PFI record is skipped; only the two PFC payloads become sections, each with the
            // subtype it was written with.
            Assert.Equal(new[] { $"2:{Convert.ToHexString(general)}", $"5:{Convert.ToHexString(actual)}" },
                configuration.PagedFirmware.Select(s => $"{s.PfcSubtype}:{Convert.ToHexString(s.Data.ToArray())}"));
            Assert.Equal(2, configuration.ConfigStructureVersion);
            Assert.Equal(0x36, configuration.TargetDevice);
            // The software version comes from the later section (0x0203), not from the first
            // section (0x0102).
            Assert.Equal((ushort)0x0203, configuration.SW_Version);

            // A payload past 64 KiB is kept whole.
            var large = Enumerable.Range(0, 70000).Select(i => (byte)i).ToArray();
            // Loading again replaces the earlier sections, so Single finds only this one. At 70000
            // bytes the length does not fit in 16 bits.
            configuration.LoadFile(PfiWriter.Save(PfiWriter.Pfc(3, 0x36, 0x0102, large)));
            Assert.Equal(large, Assert.Single(configuration.PagedFirmware).Data.ToArray());
        }

        [Fact]
        public void Crc16CcittGivesItsCheckValue()
        {
            // CRC-16/MCRF4XX (reflected 0x1021, start 0xFFFF) check value
            Assert.Equal(0x6F91, CRC16_CCITT.Compute(Encoding.ASCII.GetBytes("123456789")));
            // Offset 1 and count 9 skip the '#' on both sides, so the CRC covers the same nine
            // digits.
            Assert.Equal(0x6F91, CRC16_CCITT.Compute(Encoding.ASCII.GetBytes("#123456789#"), 1, 9));
        }

        [Fact]
        public void Crc24XmegaShiftsLittleEndianWordsAndFoldsBit24()
        {
            // (0x1234 << 1) ^ 0x0001
            Assert.Equal(0x2469u, CRC24_Xmega.Compute(new byte[] { 0x34, 0x12, 0x01, 0x00 }));
            // 0x8000 shifted 9 times reaches bit 24 and is folded with 0x80001B.
            var words = new byte[20];
            // The first little-endian word becomes 0x8000. Nine zero words follow, each shifting
            // it once, which takes it from bit 15 to bit 24.
            words[1] = 0x80;
            Assert.Equal(0x80001Bu, CRC24_Xmega.Compute(words));
        }
    }
}
