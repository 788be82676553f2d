/*
 * Simulates one controller in memory. A flash image filled with 0xFF gets a version block unless
 * the unit is blank, and a version reading of uint.MaxValue puts the unit in loader mode at start
 * and after each restart. Takes accepts a frame by current address and id, or as a broadcast.
 * Handle dispatches by mode to the loader or the application handlers; each answers with the
 * request code plus 0x80 and a payload, or with null for silence. Flash writes AND bytes into the
 * image and record each section, and an erase refills it with 0xFF. A 4P file arrives in indexed
 * parts and is checked for length and CRC. It is then written into the erased flash, and the unit
 * restarts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belretix.Configuration.Helpers;
using Belretix.TransmissionProtocols.Helpers.Enums;

namespace DeviceStandIn
{
    /// <summary>
    /// One controller: its ids and addresses, mode, flash and stored configuration. The byte
    /// layouts it reads and answers are documented at the top of StandInDevice.cs.
    /// </summary>
    public class StandInUnit
    {
        public const int FlashSize = 0x40000;
        public const int VersionBlockAddress = 0x100;
        public const int VersionBlockLength = 16;
        public const uint HwVersion = 0x21;
        public const ushort BootVersion = 0x0102;
        public static readonly byte[] Signature = { 0x47, 0x3F, 0x1D, 0x28 };
        public static readonly byte[] Details4P = { 1, 128, 0, 0x06, 0, 0, 0, 0, 0, 0, 0, 0, 0x80, 0x04, 0, 0xE8, 0x03, 3 };

        private const int ProfileParams = 2;
        private const int PartSize = 128;
        private const int MaxFileSize = 0x48000;
        private static readonly byte[] EraseEepromKey = { 0x50, 0x4C, 0x55, 0x4D };

        private readonly byte[] _flash = Enumerable.Repeat((byte)0xFF, FlashSize).ToArray();
        private readonly List<(uint Address, byte[] Data)> _sections = new List<(uint Address, byte[] Data)>();
        private readonly SortedDictionary<int, byte[]> _parts = new SortedDictionary<int, byte[]>();

        public StandInUnit(string name, ushort bootId, byte address, byte bootAddress, bool blank = false)
        {
            Name = name;
            BootId = bootId;
            Address = address;
            BootAddress = bootAddress;
            if (!blank)
            {
                var block = BitConverter.GetBytes(0x0100u).Concat(BitConverter.GetBytes(new DateTime(2020, 1, 1).ToBinary()))
                    .Concat(new byte[] { 0, 0, 0xFF, 0xFF });
                block.ToArray().CopyTo(_flash, VersionBlockAddress);
            }
            InBootMode = Announcing = SwVersion == uint.MaxValue;

            byte lo = (byte)bootId, hi = (byte)(bootId >> 8);
            Schema = new byte[] { 0, lo, hi, 1, 2, 32, 4, ProfileParams, 3, 1, 1, 1,
                0x01, 0x01, 0x02, 0x01, 0x01, 0x02, 0x02, 0x02, 0x03, 0x02, 0x01, 0x03, 0x02, 0x03, 0x03, 0x03 };
            ViewData = new byte[] { 0, lo, hi, 1, 1, 1, 0, 1, 1, 0, 2, 1, 0, 2, 10, 0, 3, 1, 0 };
            CommonValues = new byte[] { 60, 5, 20 };
            CommonRanges = new byte[] { 30, 90, 0, 10, 0, 50 };
            ProfileNames = System.Text.Encoding.UTF8.GetBytes("Profile|Eco|Comfort|").Concat(new byte[12]).ToArray();
            NonEditableValues = new byte[] { 7, 0x34, 0x12, 0x78, 0x56, 0x34, 0x12 };
            Profiles = new[] { new byte[] { 55, 45, 40, 80, 20, 60, 0, 0, 1, 0 }, new byte[] { 65, 50, 40, 80, 20, 60, 0, 0, 2, 0 } };
            CurrentValues = new byte[] { 55, 45, 60, 5, 20 };
        }

        public string Name { get; }
        public ushort BootId { get; }
        public ushort NormalId => (ushort)(BootId + 1);
        public byte Address { get; }
        public byte BootAddress { get; }
        public bool IsMaster { get; set; }
        public bool TalksGazModem { get; set; }
        public bool Works4P { get; set; }
        public List<StandInUnit> Slaves { get; } = new List<StandInUnit>();

        public bool InBootMode { get; private set; }
        public bool Calm { get; private set; }
        public bool Announcing { get; private set; }
        public ushort CurrentId => InBootMode ? BootId : NormalId;
        public byte CurrentAddress => InBootMode ? BootAddress : Address;

        public byte[] Flash
        {
            get { lock (_flash) return (byte[])_flash.Clone(); }
        }

        /// <summary>The sections written since the last erase, as received.</summary>
        public IReadOnlyList<(uint Address, byte[] Data)> WrittenSections
        {
            get { lock (_flash) return _sections.ToArray(); }
        }

        public uint SwVersion
        {
            get { lock (_flash) return BitConverter.ToUInt32(_flash, VersionBlockAddress); }
        }

        public byte[] Received4PFile { get; private set; }

        public byte[] Schema { get; }
        public byte[] ViewData { get; }
        public byte[] CommonValues { get; private set; }
        public byte[] CommonRanges { get; private set; }
        public byte[] ProfileNames { get; private set; }
        public byte[] NonEditableValues { get; private set; }
        public byte[][] Profiles { get; private set; }
        public byte[] CurrentValues { get; private set; }

        internal bool Takes(byte dst, int id, bool gazModem)
        {
            if (gazModem != (TalksGazModem && !InBootMode))
                return false;
            bool anyId = gazModem || id == 0xFF;
            bool broadcast = anyId && (dst == 0xED || gazModem && dst == 0xFF);
            return broadcast || dst == CurrentAddress && (anyId || id == CurrentId);
        }

        /// <summary>
        /// Does what the request asks and returns the reply's function and data, or null for no
        /// answer.
        /// </summary>
        internal (byte Function, byte[] Data)? Handle(int code, byte[] data)
        {
            Announcing = false;
            return InBootMode ? HandleInLoader((RequestCodeEnum)code, data) : HandleInApplication((RequestCodeEnum)code, data);
        }

        private (byte Function, byte[] Data)? HandleInLoader(RequestCodeEnum code, byte[] data)
        {
            switch (code)
            {
                case RequestCodeEnum.EnterLoaderMode:
                case RequestCodeEnum.ConfirmLoaderMode:
                    return Reply(code);
                case RequestCodeEnum.EraseFirmware:
                    Erase();
                    return Reply(code);
                case RequestCodeEnum.WriteFirmware:
                    var bytes = data.Skip(4).ToArray();
                    Write(BitConverter.ToUInt32(data, 0), bytes);
                    return Reply(code, BitConverter.GetBytes(CRC16_CCITT.Compute(bytes)));
                case RequestCodeEnum.VerifyFirmware:
                    uint start = BitConverter.ToUInt32(data, 0), end = BitConverter.ToUInt32(data, 4);
                    if (end < start || end >= FlashSize)
                        return ((byte)ResponseCodeEnum.WrongAddress, new byte[0]);
                    lock (_flash)
                        return Reply(code, BitConverter.GetBytes(CRC16_CCITT.Compute(_flash, start, end - start + 1)));
                case RequestCodeEnum.LeaveLoaderMode:
                    Restart();
                    return null;
                default:
                    return null;
            }
        }

        private (byte Function, byte[] Data)? HandleInApplication(RequestCodeEnum code, byte[] data)
        {
            switch (code)
            {
                case RequestCodeEnum.GetHwSwVersion:
                    if (data.Length >= 2 && BitConverter.ToUInt16(data, 0) != BootId)
                        return null;
                    var info = new List<byte>(Info());
                    if (IsMaster)
                        info.Add((byte)Slaves.Count);
                    Slaves.ForEach(s => info.AddRange(s.Info()));
                    return Reply(code, info.ToArray());
                case RequestCodeEnum.EnterLoaderMode:
                    if (data.Length < 2 || BitConverter.ToUInt16(data, 0) != BootId)
                        return null;
                    InBootMode = true;
                    return Reply(code);
                case RequestCodeEnum.CalmDownMasterEcoMax when IsMaster:
                case RequestCodeEnum.LetTalkMasterEcoMax when IsMaster:
                    Calm = code == RequestCodeEnum.CalmDownMasterEcoMax;
                    return Reply(code);
                case RequestCodeEnum.ReadConfigurationSchema:
                    return Reply(code, data.Take(1).Concat(data[0] == 2 ? Schema : data[0] == 3 ? ViewData : new byte[0]).ToArray());
                case RequestCodeEnum.GetConfigActualData:
                    var actual = new List<byte>(data.Take(2));
                    for (int i = data[1]; i < data[0] && i < CurrentValues.Length; i++)
                    {
                        var ranges = i < ProfileParams ? Profiles[0].Skip(ProfileParams + 2 * i) : CommonRanges.Skip(2 * (i - ProfileParams));
                        actual.Add(CurrentValues[i]);
                        actual.AddRange(ranges.Take(2));
                    }
                    return Reply(code, actual.ToArray());
                case RequestCodeEnum.SetConfigActualData:
                    var current = (byte[])CurrentValues.Clone();
                    for (int i = 0; i < data[0] && data[1] + i < current.Length && 2 + i < data.Length; i++)
                        current[data[1] + i] = data[2 + i];
                    CurrentValues = current;
                    return Reply(code);
                case RequestCodeEnum.GetCommonParametersData:
                    return Reply(code, CommonValues.Concat(CommonRanges).ToArray());
                case RequestCodeEnum.GetProfilesName:
                    return Reply(code, ProfileNames);
                case RequestCodeEnum.GetNonEditableParamsValues:
                    return Reply(code, NonEditableValues);
                case RequestCodeEnum.GetProfileData:
                    return data[0] < Profiles.Length ? Reply(code, data.Take(1).Concat(Profiles[data[0]]).ToArray()) : null;
                case RequestCodeEnum.SetCommonValues:
                    CommonValues = data;
                    return Reply(code);
                case RequestCodeEnum.SetCommonRanges:
                    CommonRanges = data;
                    return Reply(code);
                case RequestCodeEnum.SetProfilesNames:
                    ProfileNames = data;
                    return Reply(code);
                case RequestCodeEnum.SetNonEditableParamsValues:
                    NonEditableValues = data;
                    return Reply(code);
                case RequestCodeEnum.SetProfileData:
                    if (data[0] >= Profiles.Length)
                        return null;
                    var profiles = (byte[][])Profiles.Clone();
                    profiles[data[0]] = data.Skip(1).ToArray();
                    Profiles = profiles;
                    return Reply(code);
                case RequestCodeEnum.EraseEeprom:
                    if (!data.SequenceEqual(EraseEepromKey))
                        return null;
                    CurrentValues = Profiles[0].Take(ProfileParams).Concat(CommonValues).ToArray();
                    return Reply(code);
                case RequestCodeEnum.Get4PDetails when Works4P:
                    return Reply(code, Details4P);
                case RequestCodeEnum.Transfer4P when Works4P:
                    return Reply(code, Transfer4P(data));
                case RequestCodeEnum.Check4P when Works4P:
                    return Reply(code, Check4P(data));
                default:
                    return null;
            }
        }

        private static (byte Function, byte[] Data) Reply(RequestCodeEnum code, byte[] data = null)
        {
            return ((byte)((int)code + 0x80), data ?? new byte[0]);
        }

        private IEnumerable<byte> Info()
        {
            var info = new List<byte> { 1 };
            info.AddRange(BitConverter.GetBytes(HwVersion));
            lock (_flash)
                info.AddRange(_flash.Skip(VersionBlockAddress).Take(VersionBlockLength));
            info.AddRange(Signature);
            info.AddRange(BitConverter.GetBytes(BootId));
            info.AddRange(BitConverter.GetBytes(BootVersion));
            info.AddRange(new byte[] { Address, (byte)(TalksGazModem ? 1 : 0), 0 });
            return info;
        }

        private byte[] Transfer4P(byte[] data)
        {
            int type = data[0], index = BitConverter.ToUInt16(data, 1), count = BitConverter.ToUInt16(data, 3);
            var part = data.Skip(7).ToArray();
            byte status = (Details4P[3 + type / 8] >> (type % 8) & 1) == 0 ? (byte)2
                : index >= count ? (byte)5
                : BitConverter.ToUInt16(data, 5) != part.Length || part.Length > PartSize ? (byte)7
                : count * PartSize > MaxFileSize ? (byte)3 : (byte)0;
            if (index == 0)
                _parts.Clear();
            if (status == 0)
                _parts[index] = part;
            return new[] { status }.Concat(data.Skip(1).Take(4)).Concat(BitConverter.GetBytes(CRC16_CCITT.Compute(part))).ToArray();
        }

        private byte[] Check4P(byte[] data)
        {
            var file = _parts.Values.SelectMany(p => p).ToArray();
            byte status = file.Length != BitConverter.ToUInt32(data, 0) ? (byte)12
                : CRC16_CCITT.Compute(file) != BitConverter.ToUInt16(data, 4) ? (byte)11
                : !Install(file) ? (byte)13 : (byte)0;
            return new byte[] { status, 0, 0 };
        }

        /// <summary>
        /// Writes the sections of a PFI file (the first record, v2 to v4) into an erased flash and
        /// restarts. The header is skipped by the sizes BelretixFirmware.LoadFile reads.
        /// </summary>
        private bool Install(byte[] file)
        {
            if (file.Length < 64 || file[0] != 'P' || file[1] != 'F' || file[2] != 'I' || file[3] < 2 || file[3] > 4)
                return false;
            int version = file[3], start = version == 2 ? 5 : 10;
            int end = version == 2 ? file.Length : (int)Math.Min(BitConverter.ToUInt32(file, 5), (uint)file.Length);
            if (BitConverter.ToUInt16(file, start + 6) - (version == 4 ? 1 : 0) != BootId)
                return false;
            int p = start + 10 + (version == 4 ? 9 : 4) + 18;
            byte verification = file[p++];
            p += (verification == 0 ? 0 : 8) + (verification == 8 ? 2 : 0) + 2;
            Erase();
            for (; p + 8 <= end - 32; p += 8 + BitConverter.ToUInt16(file, p + 4))
                Write(BitConverter.ToUInt32(file, p), file.Skip(p + 8).Take(BitConverter.ToUInt16(file, p + 4)).ToArray());
            Received4PFile = file;
            Restart();
            return true;
        }

        private void Erase()
        {
            lock (_flash)
            {
                Array.Fill(_flash, (byte)0xFF);
                _sections.Clear();
            }
        }

        private void Write(uint address, byte[] bytes)
        {
            lock (_flash)
            {
                for (long i = 0; i < bytes.Length && address + i < FlashSize; i++)
                    _flash[address + i] &= bytes[i];
                _sections.Add((address, bytes));
            }
        }

        private void Restart()
        {
            InBootMode = Announcing = SwVersion == uint.MaxValue;
            Calm = false;
        }
    }
}
