/*
 * Device stand-in: plays one boiler controller (a master with its panel, or one device) on its end
 * of the virtual serial cable, because no device is attached to these machines. It does the
 * device's work from what it receives; only the framing reuses the project's own classes
 * (FrameParser, EcoFrame, GazModemFrame, their CRC helpers, CRC16_CCITT). Every byte layout the
 * project's code sends or reads for these requests is on this page. Multi-byte values are
 * little-endian. "code" is a RequestCodeEnum value; a reply's function is code + 0x80.
 *
 * FRAMES
 * Eco:      68 | length (2, whole frame) | dst | src | id | ver | function | data | xor | 16
 *           xor = XOR of every byte before it. An id above 251 goes low byte in id, high in ver.
 *           Reply: dst = the request's src, src = the unit's address and id = its id in the
 *           mode the request found it in (normal B_ID + 1, boot B_ID), ver 0.
 * GazModem: 68 | length (2, whole frame less 6) | dst (2) | src (2) | 68 | sub-function (4, the
 *           code) | data | crc (2, GazModemCrcHelper over bytes 1 to the end of data) | 16
 *           Reply: the same order (dst = the request's src, src = the unit's address), function
 *           E8, sub-function = code + 0x80, and data starting with a 5-byte header: network
 *           FF FF, reserved 00, DevID (2, the boot id; GazModemFrame.FromBytes makes the frame id
 *           DevID + 1 from it and drops frames with fewer than 5 data bytes).
 * A unit takes a request when dst is its address in its mode and id is its id in its mode or FF,
 * or when dst is ED (GazModem: ED or FF) and id is FF. GazModem frames carry no id. A request
 * with a password (EnterLoaderMode; GetHwSwVersion with 2 data bytes) is answered only by the
 * unit whose boot id it names: that is how a broadcast reaches one unit, e.g. the panel, whose
 * DeviceState in the app is Unknown (address ED, id FF) until it is in its loader. The GazModem
 * device talks GazModem in normal mode and Eco in boot mode; the others talk Eco.
 *
 * UNITS (as in EcoUpdater/HexCryptDevConf.xml)
 * kind      name                 B_ID  address normal/boot
 * master    ecoMAXX800R mod A    36    45 / ED   answers for its slave, the panel, too:
 *           ecoMAXX800R panel    37    50 / ED
 * plain     Eco device           20    30 / 30
 * gazmodem  GazModem device      A5    01 / 01
 * 4p        Eco device 4P        22    32 / 32   also answers the 4P requests
 * dead      Eco device           20    30 / 30   starts in its bootloader with a blank flash
 *
 * FLASH: 0x40000 bytes from address 0, erased to FF; a write ANDs into it, as flash does. The
 * firmware carries its version block at 0x100 (16 bytes): SW_Version (4), SW date (8,
 * DateTime.ToBinary), SW_MinVersion (2), SW_MaxVersion (2), i.e. bytes 5 to 20 of the
 * FirmwareInfo block below. A firmware file for a unit should put the header's SW_Version there
 * (as the loader reads it: values up to 255 are shifted left by 8). The factory image holds
 * version 0x0100. A SW_Version of FFFFFFFF means no application: after a restart the unit then
 * stays in its bootloader.
 *
 * NORMAL MODE, code: request data -> reply data (empty when not given)
 * 40 GetHwSwVersion: (password) -> FirmwareInfo block (32): 0 StructVersion 1,
 *    1 HW_Version (4, 0x21), 5 the flash version block (16), 21 DevSignature (4, 47 3F 1D 28:
 *    a firmware for it names the processor signature 28 1D 3F 47), 25 DevID (2, boot id),
 *    27 BootVersion (2, 0x0102), 29 DevAddress (normal address), 30 ProtocolID (0 Eco,
 *    1 GazModem), 31 reserved 0. A master adds a slave count (1), even when it has no slave,
 *    and one block per slave.
 * 60 EnterLoaderMode: password (2, the boot id) -> ; the unit is in boot mode afterwards.
 * 18 CalmDownMasterEcoMax / 19 LetTalkMasterEcoMax (master only): -> ; stops / resumes its
 *    broadcasts.
 * 1A ReadConfigurationSchema: type (1) -> type, then for type 02 the general data: 0 structure
 *    version 0, 1 configuration id (2, the boot id), 3 parameters version 1, 4 profiles (2),
 *    5 profile names length (32), 6 profile data size (4: reserved bytes + 2), 7 profile params
 *    PPC (2), 8 common params UPC (3), 9/10/11 non-editable 1/2/4-byte params (1 each), then
 *    the ids (2 each) of the PPC + UPC editable params and of the non-editable params; for type
 *    03 the view data: 0 00, 1 configuration id (2), 3 parameters version, then weight/unit,
 *    multiplier, offset per editable param.
 * 61 GetConfigActualData: count, first -> count, first, then value, min, max per editable param
 *    from first (min/max from profile 0 for profile params, the common ranges for the others).
 * 70 SetConfigActualData: count, first, one value per param -> ; stores the current values.
 * 21 GetCommonParametersData: -> UPC values, then UPC pairs min, max.
 * 62 GetProfilesName: -> the stored text "menu|name|name|", NUL-padded.
 * 63 GetNonEditableParamsValues: -> the values packed, 1-, 2- then 4-byte.
 * 17 GetProfileData: index -> index, PPC values, PPC pairs min, max, reserved, menu0, menu1.
 * 11 SetCommonValues / 12 SetCommonRanges / 13 SetProfilesNames / 14 SetNonEditableParamsValues:
 *    the matching reply's data above -> ; 15 SetProfileData: GetProfileData's reply data -> .
 * 16 EraseEeprom: 50 4C 55 4D -> ; the current values go back to the defaults (profile 0's
 *    values and the common values).
 * 4P unit only:
 * 41 Get4PDetails: -> 18 bytes: 0 protocol version 1, 1 part size (2, 128), 3 file-type mask
 *    (8; bit n as BelretixFirmware.FileMask: PFI v2 bit 1, PFI v3 bit 2), 11 max file size (4,
 *    0x48000), 15 timeout ms (2, 1000), 17 repeats 3.
 * 42 Transfer4P: type (1, a mask bit), index (2), count (2), size (2), part -> status, index (2),
 *    count (2), CRC16_CCITT of the part received (2). Status 0 ok, 2 type not in the mask,
 *    5 index not below count, 7 size differs from the part or passes the part size, 3 count x
 *    part size passes the max file size. Index 0 starts a new file.
 * 43 Check4P: size (4), CRC16_CCITT of the file (2) -> status, 0, 0: 12 the parts received do
 *    not make that size, 11 their CRC differs, 13 not a PFI file for this unit, else 0 and the
 *    unit installs it (erases its flash, writes the file's sections) and restarts.
 * BOOT MODE
 * 60 EnterLoaderMode, 61 ConfirmLoaderMode: -> . 62 EraseFirmware: -> ; flash all FF.
 * 63 WriteFirmware: address (4), bytes -> CRC16_CCITT of the bytes received (2); bytes outside
 *    the flash are dropped.
 * 65 VerifyFirmware: start (4), end (4, included) -> CRC16_CCITT of the flash over that range
 *    (2), or function 7D WrongAddress with no data when the range is not inside the flash.
 * 66 LeaveLoaderMode: no answer; the unit restarts.
 * Anything else is not answered.
 *
 * UNASKED FRAMES (Eco, dst FF, every 200 ms)
 * The master in normal mode, unless calmed down: src 45, id 37, function 81
 * (MasterIdentificator), no data, also while LeaveLoaderMode waits for the answer it never gets.
 * A unit in its bootloader after a restart with no application: src its boot address, id its boot
 * id, function 83 (MasterLoaderMode), no data, until it is spoken to.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Belretix.TransmissionProtocols;
using Belretix.TransmissionProtocols.EcoProtocol;
using Belretix.TransmissionProtocols.GazModem;
using Belretix.TransmissionProtocols.Helpers;
using Belretix.TransmissionProtocols.Helpers.Enums;

namespace DeviceStandIn
{
    public enum StandInKind
    {
        Master,
        Plain,
        GazModem,
        FourP,
        Dead
    }

    /// <summary>
    /// Opens its end of the cable and plays the units of one kind until disposed.
    /// </summary>
    public class StandInDevice : IDisposable
    {
        private static readonly TimeSpan UnaskedPeriod = TimeSpan.FromMilliseconds(200);

        private readonly SerialPort _port;
        private readonly List<byte> _buffer = new List<byte>();
        private Thread _thread;
        private volatile bool _stop;

        public StandInDevice(string portPath, StandInKind kind)
        {
            switch (kind)
            {
                case StandInKind.Master:
                    Unit = new StandInUnit("ecoMAXX800R mod A", 0x36, 0x45, 0xED) { IsMaster = true };
                    Panel = new StandInUnit("ecoMAXX800R panel", 0x37, 0x50, 0xED);
                    Unit.Slaves.Add(Panel);
                    break;
                case StandInKind.GazModem:
                    Unit = new StandInUnit("GazModem device", 0xA5, 0x01, 0x01) { TalksGazModem = true };
                    break;
                case StandInKind.FourP:
                    Unit = new StandInUnit("Eco device 4P", 0x22, 0x32, 0x32) { Works4P = true };
                    break;
                default:
                    Unit = new StandInUnit("Eco device", 0x20, 0x30, 0x30, kind == StandInKind.Dead);
                    break;
            }
            Units = Panel == null ? new[] { Unit } : new[] { Unit, Panel };
            _port = new SerialPort(portPath, 115200) { ReadTimeout = 50, WriteTimeout = 500 };
        }

        /// <summary>The device chosen at start (for a master, the master itself).</summary>
        public StandInUnit Unit { get; }

        /// <summary>The master's panel; null for the other kinds.</summary>
        public StandInUnit Panel { get; }

        public IReadOnlyList<StandInUnit> Units { get; }

        /// <summary>Receives one line per frame answered or sent unasked.</summary>
        public Action<string> Log { get; set; }

        public static StandInKind ParseKind(string kind)
        {
            switch (kind.ToLowerInvariant())
            {
                case "master": return StandInKind.Master;
                case "plain": return StandInKind.Plain;
                case "gazmodem": return StandInKind.GazModem;
                case "4p": return StandInKind.FourP;
                case "dead": return StandInKind.Dead;
                default: throw new ArgumentException("Unknown kind: " + kind);
            }
        }

        public void Start()
        {
            _port.Open();
            _thread = new Thread(Run) { IsBackground = true, Name = "DeviceStandIn" };
            _thread.Start();
        }

        public void Dispose()
        {
            _stop = true;
            _thread?.Join();
            _port.Dispose();
        }

        private void Run()
        {
            var chunk = new byte[4096];
            var nextUnasked = DateTime.UtcNow;
            while (!_stop)
            {
                try
                {
                    int count = _port.Read(chunk, 0, chunk.Length);
                    _buffer.AddRange(chunk.Take(count));
                    ParseBuffer();
                }
                catch (TimeoutException)
                {
                }
                catch (Exception ex)
                {
                    Log?.Invoke("error: " + ex.Message);
                    Thread.Sleep(50);
                }

                if (DateTime.UtcNow >= nextUnasked)
                {
                    nextUnasked = DateTime.UtcNow + UnaskedPeriod;
                    SendUnasked();
                }
            }
        }

        private void ParseBuffer()
        {
            while (_buffer.Count > 0)
            {
                int used = FrameParser.TryParse(_buffer, out IFrame frame);
                if (used <= 0)
                    return;
                var raw = _buffer.GetRange(0, used);
                _buffer.RemoveRange(0, used);

                if (frame is EcoFrame eco)
                    Answer(eco.DestinationAddress[0], eco.SourceAddress[0], eco.Id, eco.Function, eco.Data, false);
                else if (raw.Count >= 15 && raw[0] == BaseFrame.StartByteValue && raw[7] == 0x68 && GazModemCrcHelper.CheckCrc(raw))
                    Answer(raw[3], raw[5], 0xFF, BitConverter.ToInt32(raw.ToArray(), 8), raw.GetRange(12, raw.Count - 15).ToArray(), true);
            }
        }

        private void Answer(byte dst, byte src, int id, int code, byte[] data, bool gazModem)
        {
            foreach (var unit in Units.Where(u => u.Takes(dst, id, gazModem)).ToList())
            {
                // The reply comes from the address and id the request reached.
                byte address = unit.CurrentAddress;
                int unitId = unit.CurrentId;
                var reply = unit.Handle(code, data);
                Log?.Invoke($"{unit.Name}: {code:X2} ({data.Length} bytes) -> " + (reply == null ? "no answer" : $"{reply.Value.Function:X2} ({reply.Value.Data.Length} bytes)"));
                if (reply == null)
                    continue;
                if (gazModem)
                    Send(GazModemBytes(src, unit, reply.Value.Function, reply.Value.Data));
                else
                    Send(EcoBytes(src, address, unitId, reply.Value.Function, reply.Value.Data));
            }
        }

        private void SendUnasked()
        {
            foreach (var unit in Units)
            {
                if (unit.InBootMode && unit.Announcing)
                    Send(EcoBytes(0xFF, unit.BootAddress, unit.BootId, (byte)ResponseCodeEnum.MasterLoaderMode, new byte[0]));
                else if (!unit.InBootMode && unit.IsMaster && !unit.Calm)
                    Send(EcoBytes(0xFF, unit.Address, unit.NormalId, (byte)ResponseCodeEnum.MasterIdentificator, new byte[0]));
            }
        }

        private void Send(byte[] bytes)
        {
            try
            {
                _port.Write(bytes, 0, bytes.Length);
            }
            catch (TimeoutException)
            {
                Log?.Invoke("write timed out; frame dropped");
            }
        }

        private static byte[] EcoBytes(byte dst, byte src, int id, byte function, byte[] data)
        {
            var frame = new EcoFrame { Id = (ushort)(id & 0xFF), Function = function, Data = data, CRC = new byte[1] };
            frame.DestinationAddress[0] = dst;
            frame.SourceAddress[0] = src;
            frame.ProtocolVersion[0] = (byte)(id > 251 ? id >> 8 : 0);
            frame.Length = new[] { (byte)(data.Length + 10), (byte)((data.Length + 10) >> 8) };
            frame.CRC[0] = EcoCrcHelper.CalcCrc(frame);
            return frame.ToBytes().ToArray();
        }

        private static byte[] GazModemBytes(byte dst, StandInUnit unit, byte function, byte[] data)
        {
            var body = new List<byte> { function, 0, 0, 0, 0xFF, 0xFF, 0 };
            body.AddRange(BitConverter.GetBytes(unit.BootId));
            body.AddRange(data);
            var frame = new GazModemFrame { Function = 0xE8, Data = body.ToArray(), CRC = new byte[2] };
            frame.Length = new[] { (byte)(body.Count + 5), (byte)((body.Count + 5) >> 8) };
            frame.DestinationAddress = new byte[] { dst, 0 };
            frame.SourceAddress = new byte[] { unit.Address, 0 };
            var crc = GazModemCrcHelper.CalcCrc(frame);
            frame.CRC = new[] { (byte)crc, (byte)(crc >> 8) };
            return frame.ToBytes().ToArray();
        }
    }
}
