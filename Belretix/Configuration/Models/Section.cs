/*
 * A Section is a run of unsigned values of type T that starts at an address. It offers helpers
 * that compare address ranges, measured in bytes, with other ranges and sections. Every
 * constructor first runs the private one, which rejects element types other than byte, ushort,
 * uint and ulong.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Belretix.Configuration.Models {
	public class Section<T> where T : struct {
		public UInt32 Address { get; private set; }
		public List<T> Data { get; private set; }
		/// <summary>
		/// The size is in bytes, not elements. For example, 10 UInt16 values give 10 * 2 = 20.
		/// </summary>
		public Int32 Size { get { return Data.Count * Marshal.SizeOf(typeof(T)); } }
		public UInt32 DataChecksum { get; set; }
		public Int32 PfcSubtype { get; set; }

		private Section() {
			if (typeof(T) != typeof(Byte) && typeof(T) != typeof(UInt16) && typeof(T) != typeof(UInt32) && typeof(T) != typeof(UInt64))
				throw new InvalidOperationException("Klasa akceptuje jedynie następujące typy generyczne: byte, ushort, uint oraz ulong");

			// 0xFFFF is the default subtype. Only the three-argument constructor replaces it.
			PfcSubtype = 0xFFFF;
		}

		public Section(UInt32 address) : this() {
			this.Address = address;
			this.Data = new List<T>(16);
		}

		public Section(UInt32 address, T[] data) : this() {
			this.Address = address;
			this.Data = new List<T>(data);
		}

		public Section(UInt32 address, T[] data, Int32 pfcSubType) : this() {
			this.Address = address;
			this.Data = new List<T>(data);
			this.PfcSubtype = pfcSubType;
		}

		public Section(UInt32 address, IEnumerable<T> data) : this() {
			this.Address = address;
			this.Data = new List<T>(data);
		}

		public Boolean ContainsAddress(UInt32 address) {
			// Int64 arithmetic keeps the end from wrapping. Address 0xFFFFFFF0 with 32 bytes has
			// its end at 0x100000010, which does not fit in 32 bits.
			return address >= this.Address && (Int64)address < ((Int64)this.Address + this.Size);
		}

		/// <summary>
		/// Both ranges use inclusive end addresses. A section at 0x100 with 16 bytes spans 0x100 to
		/// 0x10F. A range starting at 0x10F overlaps it, and one starting at 0x110 does not.
		/// </summary>
		public Boolean DataOverlaps(UInt32 address, Int32 dataLength) {
			UInt32 addr1 = address;
			UInt32 addr2 = (UInt32)(address + dataLength - 1);
			UInt32 addr3 = this.Address;
			UInt32 addr4 = (UInt32)(this.Address + this.Size - 1);

			return (((addr1 <= addr4) && !(addr2 < addr3)));
		}

		public Boolean DataOverlaps(Section<T> section) {
			UInt32 addr1 = section.Address;
			UInt32 addr2 = (UInt32)(section.Address + section.Size - 1);
			UInt32 addr3 = this.Address;
			UInt32 addr4 = (UInt32)(this.Address + this.Size - 1);

			return (((addr1 <= addr4) && !(addr2 < addr3)));
		}

		/// <summary>
		/// This is true when the address directly follows the section. For example, 0x100 + 16
		/// bytes is 0x110.
		/// </summary>
		public Boolean IsNextAddress(UInt32 address) {
			//We use UInt64's to avoid 32bit integer overflow
			UInt64 addr1 = address;
			UInt64 addr2 = (UInt64)this.Address + (UInt64)this.Size;
			return addr1 == addr2;
		}
	}
}
