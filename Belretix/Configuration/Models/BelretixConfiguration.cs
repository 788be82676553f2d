/*
 * Reads a container file of tagged records and collects the firmware sections of the "PFC" records
 * into PagedFirmware, along with the header settings those records carry. Each record begins with
 * a three-character tag and two version bytes. Its 32-bit length covers the whole record, ending
 * in a 32-byte SHA-256 digest. The header has its own CRC16_CCITT check. "PFI" records are
 * skipped. A "PFC" record is checked against its digest, then its header is parsed and its body is
 * turned into sections. A body split into address blocks is the last record read.
 */
using Belretix.Configuration.Enums;
using Belretix.Configuration.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Security.Cryptography;
using System.Text;

namespace Belretix.Configuration.Models {
	public class BelretixConfiguration {
		public const Byte FileVersion = 2;
		public const Int32 DevicesCount = 16;
		public FirmwareVerification Verification;
		public Byte ConfigStructureVersion { get; set; }
		public ManufacturerNameEnum Manufacturer { get; set; }
		public ProcessorTypeEnum Processor { get; set; }
		public ProcessorSubTypeEnum ProcessorSub { get; set; }
		public CipherTypeEnum Cipher { get; private set; }
		public UInt16 TargetDevice { get; set; }
		public CompressionTypeEnum Compression { get; private set; }
		public Byte[] Signature { get; private set; }
		public UInt16? HW_Version { get; set; }
		public UInt16? SW_Version { get; set; }
		public UInt16? SW_MinVersion { get; set; }
		public UInt16? SW_MaxVersion { get; set; }
		public DateTime SW_Date { get; set; }
		public Int32 PageSize { get; set; }
		public List<Section<Byte>> PagedFirmware { get { return processedData; } }

		/// <summary>
		/// Stays null until the first LoadFile; later loads clear and refill the same list, so a
		/// caller holding PagedFirmware sees the new contents.
		/// </summary>
		private List<Section<Byte>> processedData = null;

		public BelretixConfiguration() {
			Signature = new Byte[4]; Manufacturer = ManufacturerNameEnum.None; Processor = ProcessorTypeEnum.None; ProcessorSub = ProcessorSubTypeEnum.AVR_ATTINY;
		}

		public void LoadFile(String filename) {
			using (BinaryReader br = new BinaryReader(File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))) {
				Int32 iTemp = 0;
				Boolean breakFileLoop = false;
				String sSignature = null;
				Int32 imfileVersion = 0;
				Byte bfileVersion = 0;
				Int64 filePos = 0;
				Int64 fileEnd;
				Int64 sectStartPos = 0;

				if (PagedFirmware == null)
					processedData = new List<Section<Byte>>();
				else
					PagedFirmware.Clear();

				// Each pass needs at least six bytes left. breakFileLoop stops the loop after a
				// record whose body was read as address blocks.
				while (br.BaseStream.Position + 5 < br.BaseStream.Length && !breakFileLoop) {
					sectStartPos = br.BaseStream.Position;
					sSignature = Encoding.Default.GetString(br.ReadBytes(3));
					bfileVersion = br.ReadByte();
					// The fifth byte is the body subtype. It decides, further down, whether the
					// body is one block or a series of addressed blocks.
					imfileVersion = br.ReadByte();
					filePos = 0;

					if (sSignature == "PFI") {
						if (bfileVersion == 2) {
							// A "PFI" record of version 2 ends the whole load at once, keeping any
							// sections already collected.
							return;
						}
						else if (bfileVersion == 3 || bfileVersion == 4) {
							filePos = br.ReadUInt32();

							//Sometime errors in tools writing corrupt file. Length to big
							if (br.BaseStream.Length < filePos)
								filePos = br.BaseStream.Length;

							// Nine bytes of this record have been read (tag 3, two version bytes,
							// length 4), so seeking filePos - 9 lands at record start + filePos,
							// the next record. When the length was clamped to the stream length,
							// the position ends at or past the end and the loop stops.
							br.BaseStream.Seek(filePos - 9, SeekOrigin.Current);
							continue;
						}
						else
							throw new InvalidOperationException(String.Format("Unknown file version"));
					}
					else if (sSignature == "PFC") {

						// This is set from the raw byte before the version is validated, so it
						// holds the rejected value when the exception below is thrown.
						ConfigStructureVersion = bfileVersion;

						if (bfileVersion == 1) {
							filePos = br.ReadUInt32();
						}
						else if (bfileVersion == 2) {
							filePos = br.ReadUInt32();
						}
						else
							throw new InvalidOperationException(String.Format("Unknown file version"));

					}
					else
						throw new InvalidOperationException(String.Format("Unknown file format"));

					// This is record start + 9, where the header fields begin. The code returns
					// here once the digest has been checked.
					fileEnd = br.BaseStream.Position;
					br.BaseStream.Seek(sectStartPos, SeekOrigin.Begin);

					// filePos is the record length counted from the record start, including the
					// trailing 32-byte digest. It must lie between 50 bytes and 32 MiB.
					if (filePos < 50 || filePos > 33554432)
						throw new InvalidOperationException(String.Format("File is corrupted"));

					// The SHA-256 of the record's first filePos - 32 bytes must equal the 32 bytes
					// after them, or loading fails.
					Byte[] byteToHash = new Byte[filePos - 32];
					br.Read(byteToHash, 0, (Int32)filePos - 32);
					Byte[] fileHash = new Byte[32];

					br.Read(fileHash, 0, 32);

					SHA256Managed sha = new SHA256Managed();
					Byte[] hash = sha.ComputeHash(byteToHash, 0, byteToHash.Length);

					if (hash.Length == 32) {
						if (!hash.SequenceEqual(fileHash)) {
							throw new InvalidOperationException(String.Format("File is corrupted"));
						}
					}
					else
						throw new InvalidOperationException(String.Format("Internal program error #1"));

					br.BaseStream.Seek(fileEnd, SeekOrigin.Begin);

					// Version 2 adds a 16-bit TargetDevice here and a 16-bit SW_Version after the
					// compression byte. Version 1 headers have neither.
					if (bfileVersion >= 2) {
						iTemp = br.ReadUInt16();
						TargetDevice = (UInt16)(iTemp);
					}

					iTemp = br.ReadByte();
					if (!Enum.IsDefined(typeof(CipherTypeEnum), iTemp))
						throw new InvalidOperationException(String.Format("Unknown cryptographic algorithm"));
					Cipher = (CipherTypeEnum)iTemp;

					iTemp = br.ReadByte();
					if (!Enum.IsDefined(typeof(CompressionTypeEnum), iTemp))
						throw new InvalidOperationException(String.Format("Unknown compression algorithm"));
					Compression = (CompressionTypeEnum)iTemp;

					if (bfileVersion >= 2) {
						SW_Version = br.ReadUInt16();
					}

					iTemp = br.ReadByte();
					if (!Enum.IsDefined(typeof(VerificationDataTypeEnum), iTemp))
						throw new InvalidOperationException(String.Format("Unknown verification data calculation algorithm"));

					Verification.VerificationType = (VerificationDataTypeEnum)iTemp;
					// When a verification type is set, two 32-bit addresses follow. CRC_16 adds 2
					// bytes of data, and any other type is rejected.
					if (Verification.VerificationType != VerificationDataTypeEnum.None) {
						Verification.VerStartAddr = br.ReadUInt32();
						Verification.VerEndAddr = br.ReadUInt32();

						switch (Verification.VerificationType) {
							case VerificationDataTypeEnum.None:
								break;
							case VerificationDataTypeEnum.CRC_16:
								Verification.VerificationData = br.ReadBytes(2);
								break;
							default:
								throw new InvalidOperationException(String.Format("Unsupported verification data calculation algorithm"));
						}
					}

					// The header CRC covers every byte from the record start up to this point. The
					// stored 16-bit value follows immediately, so reading it leaves the stream at
					// the body.
					Int32 hSize = (Int32)(br.BaseStream.Position - sectStartPos);
					Byte[] headerBytes = new Byte[hSize];
					br.BaseStream.Seek(sectStartPos, SeekOrigin.Begin);
					br.Read(headerBytes, 0, hSize);
					UInt16 headerCrc = CRC16_CCITT.Compute(headerBytes);

					UInt16 headerStored = br.ReadUInt16();
					if (headerStored != headerCrc) {
						throw new InvalidOperationException(String.Format("File is corrupted"));
					}

					// For these subtypes, the whole body up to the digest becomes one section at
					// address 0, tagged with the subtype and given checksum 0.
					if (imfileVersion == 3 || imfileVersion == 4 || imfileVersion == 2 || imfileVersion == 5) {
						// Example: a record at 0 with filePos 100, and the body starting at 30,
						// gives 0 + 100 - 32 - 30 = 38 data bytes.
						Int32 dataSize = (Int32)(sectStartPos + filePos - 32 - br.BaseStream.Position);

						Section<Byte> sect = new Section<Byte>(0, br.ReadBytes(dataSize), imfileVersion);
						sect.DataChecksum = 0;
						processedData.Add(sect);

						// This skips the 32-byte digest so the loop continues with the next
						// record.
						br.BaseStream.Seek(sectStartPos + filePos, SeekOrigin.Begin);
					}
					else {
						// Other subtypes hold repeated blocks: a 32-bit address, a 16-bit size, a
						// 16-bit checksum, then size bytes of data. Blocks are read until the
						// digest begins.
						while (br.BaseStream.Position < sectStartPos + filePos - 32) {
							UInt32 address;
							UInt16 dataSize;
							UInt16 crc;

							try {
								address = br.ReadUInt32();
							}
							catch (EndOfStreamException) {
								break;
							}
							dataSize = br.ReadUInt16();
							crc = br.ReadUInt16();

							Section<Byte> sect = new Section<Byte>(address, br.ReadBytes(dataSize));
							sect.DataChecksum = crc;
							processedData.Add(sect);
						}

						// No records after an address-block body are read.
						breakFileLoop = true;
					}
				}
			}
		}
	}
}
