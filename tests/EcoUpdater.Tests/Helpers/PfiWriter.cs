using System.Security.Cryptography;
using System.Text;

namespace EcoUpdater.Tests.Helpers
{
    /// <summary>
    /// Writes firmware (.pfi) and configuration (.pfc) files byte by byte as
    /// BelretixFirmware.LoadFile and BelretixConfiguration.LoadFile read them, with its own CRC.
    /// <code>
    /// var pfi = PfiWriter.Pfi(4, 0x36, new[] { (0x0000u, code) }, sw: 0x5D12, verify: (0, 0x100));
    /// var pfc = PfiWriter.Pfc(4, 0x36, 0x0102, PfiWriter.Items(0x36, 1, (0x11, values)));
    /// string path = PfiWriter.Save(pfi, pfc);   // the PFI record must come first
    /// </code>
    /// Every record: "PFI"/"PFC", version, a subtype byte (PFI: 0), its whole length (u32), the
    /// fields below, the header CRC (Crc16 over the record so far), the body, then the SHA-256 of
    /// all the record's bytes before it. Numbers are little-endian.
    /// PFI v3/v4 fields: a byte 0, processor AVR (2), subtype ATXMEGA (2), signature (4), target
    /// (u16; v4 stores the boot id + 1), cipher 0, compression 0, HW and SW (v3: u16 each; v4: 3
    /// bytes each, big-endian, then 3 reserved), date (i64, DateTime.ToBinary), SW min, SW max
    /// (u16), 6 reserved, verification type (0 none, 8 CRC_16: then start, end (u32) and the CRC
    /// (u16) of the flash image from start to end, both included, gaps read as 0xFF).
    /// PFI body: sections, each address (u32), size (u16), Crc16 of its data (u16), data.
    /// PFC v2 fields: target (u16), cipher 0, compression 0, SW (u16), verification type 0.
    /// PFC body: for subtypes 2 to 5 one payload (the loader's section at address 0 with that
    /// subtype); for other subtypes sections as in PFI (<see cref="Sections"/>), and the loader
    /// reads no record after such one.
    /// </summary>
    public static class PfiWriter
    {
        /// <summary>A PFI v3 or v4 record; target is the boot id, as TargetDevice reads it.</summary>
        public static byte[] Pfi(int version, ushort target, (uint Address, byte[] Data)[] sections, byte[] signature = null,
            uint hw = 0, uint sw = 0, DateTime date = default, (uint Start, uint End)? verify = null,
            ushort swMin = 0, ushort swMax = 0xFFFF)
        {
            return Record("PFI", (byte)version, 0, w =>
            {
                w.Write((byte)0);
                w.Write((byte)2);
                w.Write((byte)2);
                w.Write(signature ?? new byte[4]);
                w.Write((ushort)(version == 4 ? target + 1 : target));
                w.Write((ushort)0);
                if (version == 4)
                {
                    w.Write(new[] { (byte)(hw >> 16), (byte)(hw >> 8), (byte)hw, (byte)(sw >> 16), (byte)(sw >> 8), (byte)sw, (byte)0, (byte)0, (byte)0 });
                }
                else
                {
                    w.Write((ushort)hw);
                    w.Write((ushort)sw);
                }
                w.Write(date.ToBinary());
                w.Write(swMin);
                w.Write(swMax);
                w.Write(new byte[6]);
                w.Write((byte)(verify == null ? 0 : 8));
                if (verify is { } range)
                {
                    var image = Enumerable.Repeat((byte)0xFF, (int)(range.End - range.Start + 1)).ToArray();
                    foreach (var (address, data) in sections)
                        for (long a = Math.Max(address, range.Start); a <= Math.Min(address + data.Length - 1, range.End); a++)
                            image[a - range.Start] = data[a - address];
                    w.Write(range.Start);
                    w.Write(range.End);
                    w.Write(Crc16(image));
                }
            }, Sections(sections));
        }

        /// <summary>A PFC v2 record of the given subtype (PfcSubTypeEnum) holding body.</summary>
        public static byte[] Pfc(int subtype, ushort target, ushort sw, byte[] body)
        {
            return Record("PFC", 2, (byte)subtype, w =>
            {
                w.Write(target);
                w.Write((ushort)0);
                w.Write(sw);
                w.Write((byte)0);
            }, body);
        }

        /// <summary>Sections as a PFI body: address, size, Crc16 of the data, data.</summary>
        public static byte[] Sections(params (uint Address, byte[] Data)[] sections)
        {
            var body = new List<byte>();
            foreach (var (address, data) in sections)
            {
                body.AddRange(BitConverter.GetBytes(address));
                body.AddRange(BitConverter.GetBytes((ushort)data.Length));
                body.AddRange(BitConverter.GetBytes(Crc16(data)));
                body.AddRange(data);
            }
            return body.ToArray();
        }

        /// <summary>
        /// The payload of a ConfigDefaultParamsData or ConfigActualParamsData section: structure
        /// version 0, device id (u16), parameters version, then each item as type, length (u16),
        /// value (types: DefaultConfigSubSections, ConfigSubSections).
        /// </summary>
        public static byte[] Items(ushort deviceId, byte parametersVersion, params (byte Type, byte[] Value)[] items)
        {
            var body = new List<byte> { 0, (byte)deviceId, (byte)(deviceId >> 8), parametersVersion };
            foreach (var (type, value) in items)
            {
                body.Add(type);
                body.AddRange(BitConverter.GetBytes((ushort)value.Length));
                body.AddRange(value);
            }
            return body.ToArray();
        }

        /// <summary>Writes the records one after another to a new temporary .pfi file.</summary>
        public static string Save(params byte[][] records)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pfi");
            File.WriteAllBytes(path, records.SelectMany(r => r).ToArray());
            return path;
        }

        /// <summary>CRC-16/CCITT reflected (0x8408), start 0xFFFF, no final XOR: "123456789" gives 0x6F91.</summary>
        public static ushort Crc16(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (var b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1);
            }
            return crc;
        }

        private static byte[] Record(string kind, byte version, byte subtype, Action<BinaryWriter> fields, byte[] body)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write(Encoding.ASCII.GetBytes(kind));
            w.Write(version);
            w.Write(subtype);
            w.Write(0u);
            fields(w);
            var length = (uint)(stream.Length + 2 + body.Length + 32);
            stream.Position = 5;
            w.Write(length);
            stream.Position = stream.Length;
            w.Write(Crc16(stream.ToArray()));
            w.Write(body);
            w.Write(SHA256.HashData(stream.ToArray()));
            return stream.ToArray();
        }
    }
}
