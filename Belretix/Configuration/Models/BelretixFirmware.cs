/*
 * Loads a firmware container file. It fills the header properties and PagedFirmware from its "PFI"
 * records and then keeps the raw file bytes in FileData. Each record begins with a three-character
 * tag, a version byte and one ignored byte. "PFC" records are only noted in FileMask and skipped.
 * A "PFI" record has its SHA-256 digest over the record checked first. Then its header fields are
 * parsed in a fixed order and checked with a CRC16_CCITT. Finally its body is split into addressed
 * sections. GetProcessorName lets callers turn the loaded Signature into a processor name.
 */
using Belretix.Configuration.Enums;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Belretix.Configuration.Helpers;

namespace Belretix.Configuration.Models {
	public class BelretixFirmware {
		public const Byte FileVersion = 2;
		public const Int32 DevicesCount = 16;
		public FirmwareVerification Verification;

		/// <summary>
		/// Matches the leading signature bytes against known patterns and returns the processor
		/// name, or null when the signature is null or matches nothing. Only as many bytes as a
		/// branch tests are read, from one to four, so the array must be at least that long for the
		/// branch taken.
		/// </summary>
		public static String GetProcessorName(Byte[] signature) {
			String proc = null;
			if (signature != null) {
				if (signature[0] == 0x00) {
					if (signature[1] == 0x20) {
						if (signature[2] == 0x0C) {
							proc = "PIC18F46K20";
						}
					}
				}
				else if (signature[0] == 0x05) {
					if (signature[1] == 0x94) {
						proc = "ATmega169P";
					}
				}
				else if (signature[0] == 0x03) {
					if (signature[1] == 0x95) {
						proc = "ATmega329";
					}
					else if (signature[1] == 0x96) {
						proc = "ATmega649";
					}
				}
				else if (signature[0] == 0x04) {
					if (signature[1] == 0x95) {
						proc = "ATmega3290";
					}
					else if (signature[1] == 0x96) {
						proc = "ATmega6490";
					}
				}
				else if (signature[0] == 0x4C) {
					if (signature[1] == 0x97) {
						proc = "ATxmega128A1";
					}
					else if (signature[1] == 0x95) {
						proc = "ATxmega32E5";
					}
				}
				else if (signature[0] == 0x42) {
					if (signature[1] == 0x97) {
						proc = "ATxmega128A3";
					}
					else if (signature[1] == 0x98) {
						proc = "ATxmega256A3";
					}
					else if (signature[1] == 0x95) {
						proc = "ATxmega32D4";
					}
				}
				else if (signature[0] == 0x47) {
					if (signature[1] == 0x3F) {
						if (signature[2] == 0x1D) {
							if (signature[3] == 0x28) {
								proc = "LPC1788";
							}
							else if (signature[3] == 0x48) {
								proc = "LPC4088";
							}
						}
					}
				}
				else if (signature[0] == 0x30) {
					if (signature[1] == 0xD8) {
						if (signature[2] == 0x01) {
							if (signature[3] == 0xF0) {
								proc = "LPC1853";
							}
						}
					}
					else if (signature[1] == 0xC8) {
						if (signature[2] == 0x01) {
							if (signature[3] == 0xA0) {
								proc = "LPC4353";
							}
						}
					}
				}
				else if (signature[0] == 0x0A) {
					if (signature[1] == 0x58) {
						proc = "STM32F410R8";
					}
				}
			}

			return proc;
		}

		public ManufacturerNameEnum Manufacturer { get; set; }
		public ProcessorTypeEnum Processor { get; set; }
		public ProcessorSubTypeEnum ProcessorSub { get; set; }
		public CipherTypeEnum Cipher { get; private set; }
		public UInt16 TargetDevice { get; set; }
		public CompressionTypeEnum Compression { get; private set; }
		/// <summary>
		/// One bit is set for each record kind and version met in the last load. The index mapping
		/// is shown where the bits are set.
		/// </summary>
		public BitArray FileMask { get; private set; }
		public Byte[] Signature { get; private set; }
		public UInt32? HW_Version { get; set; }
		public UInt32? SW_Version { get; set; }
		public UInt16? SW_MinVersion { get; set; }
		public UInt16? SW_MaxVersion { get; set; }
		public DateTime SW_Date { get; set; }
		public Int32 PageSize { get; set; }
		public List<Section<Byte>> PagedFirmware { get { return ProcessedData; } }
		/// <summary>
		/// Holds the whole file only after LoadFile completes. It is reset to empty at the start,
		/// so it stays empty if parsing throws.
		/// </summary>
		public Byte[] FileData { get; private set; }

		private List<Section<Byte>> ProcessedData = null;

		public BelretixFirmware() {
			Signature = new Byte[4]; Manufacturer = ManufacturerNameEnum.None; Processor = ProcessorTypeEnum.None; ProcessorSub = ProcessorSubTypeEnum.AVR_ATTINY;
		}

		public void LoadFile(String filename) {
			FileData = new Byte[0];
			using (BinaryReader br = new BinaryReader(File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))) {
				Int32 iTemp = 0;
				UInt32 bTemp = 0;

				if (PagedFirmware == null)
					ProcessedData = new List<Section<Byte>>();
				else
					PagedFirmware.Clear();

				String sSignature = null;
				Int32 imfileVersion;
				Int64 filePos = 0;
				Int64 fileEnd;
				Int64 recStart = 0;

				// This is rebuilt on every load, so the bits reflect only the current file.
				FileMask = new BitArray(64);
				while (br.BaseStream.Position + 5 < br.BaseStream.Length) {
					if (!(br.BaseStream.Position < br.BaseStream.Length))
						return;

					recStart = br.BaseStream.Position;

					sSignature = Encoding.Default.GetString(br.ReadBytes(3));
					imfileVersion = br.ReadByte();
					br.ReadByte();
					filePos = 0;

					if (sSignature == "PFI") {
						// "PFI" version v sets bit v - 1. Version 3 sets bit 2, for example. "PFC"
						// version v sets bit v + 3, so version 2 sets bit 5.
						FileMask[imfileVersion - 1] = true;
						if (imfileVersion == 2) {
							// Version 2 has no length field. The record is taken to run to the end
							// of the stream, and its header starts right after the five tag bytes.
							filePos = br.BaseStream.Length;
						}
						else if (imfileVersion == 3 || imfileVersion == 4) {
							filePos = br.ReadUInt32();

							//Sometime errors in tools writing corrupt file. Length to big
							if (br.BaseStream.Length < filePos)
								filePos = br.BaseStream.Length;

							// This byte is skipped, which puts the header at record start + 10 for
							// versions 3 and 4.
							br.ReadByte();
						}
						else
							throw new InvalidOperationException("Unknown file version");
					}
					else if (sSignature == "PFC") {
						FileMask[imfileVersion + 3] = true;

						if (imfileVersion == 1) {
							filePos = br.ReadUInt32();
							// After 9 bytes (tag 3, version, spare byte, length 4), seeking
							// filePos - 9 lands at record start + filePos, past this "PFC" record.
							br.BaseStream.Seek(filePos - 9, SeekOrigin.Current);
						}
						else if (imfileVersion == 2) {
							filePos = br.ReadUInt32();
							br.BaseStream.Seek(filePos - 9, SeekOrigin.Current);
						}
						else
							throw new InvalidOperationException("Unknown file version");

						continue;
					}
					else
						throw new InvalidOperationException("Unknown file format");

					fileEnd = br.BaseStream.Position;
					br.BaseStream.Seek(recStart, SeekOrigin.Begin);

					// The length counts from the record start and includes the trailing 32-byte
					// digest. It must lie between 59 bytes and 32 MiB.
					if (filePos < 59 || filePos > 33554432)
						throw new InvalidOperationException("File is corrupted");

					// The SHA-256 of the first filePos - 32 bytes of the record must match the 32
					// bytes after them.
					Byte[] byteToHash = new Byte[filePos - 32];
					br.Read(byteToHash, 0, (Int32)filePos - 32);
					Byte[] fileHash = new Byte[32];

					br.Read(fileHash, 0, 32);

					SHA256Managed sha = new SHA256Managed();
					Byte[] hash = sha.ComputeHash(byteToHash, 0, byteToHash.Length);

					if (hash.Length == 32) {
						if (!hash.SequenceEqual(fileHash))
							throw new InvalidOperationException("File is corrupted");
					}
					else
						throw new InvalidOperationException("Internal program error #1");

					br.BaseStream.Seek(fileEnd, SeekOrigin.Begin);

					iTemp = br.ReadByte();
					if (!Enum.IsDefined(typeof(ProcessorTypeEnum), iTemp))
						throw new InvalidOperationException("Unknown processor type");
					Processor = (ProcessorTypeEnum)iTemp;

					iTemp = br.ReadByte();
					if (!Enum.IsDefined(typeof(ProcessorSubTypeEnum), iTemp))
						throw new InvalidOperationException("Unknown processor subtype");
					ProcessorSub = (ProcessorSubTypeEnum)iTemp;

					// These four bytes are what GetProcessorName compares.
					Signature = br.ReadBytes(4);

					iTemp = br.ReadUInt16();
					TargetDevice = (UInt16)(iTemp);
					// Version 4 stores the device as one higher, so a stored 1 becomes 0. A stored
					// 0 would wrap to 65535.
					if (imfileVersion == 4)
						TargetDevice -= 1;

					iTemp = br.ReadByte();
					if (!Enum.IsDefined(typeof(CipherTypeEnum), iTemp))
						throw new InvalidOperationException("Unknown cryptographic algorithm");
					Cipher = (CipherTypeEnum)iTemp;

					iTemp = br.ReadByte();
					if (!Enum.IsDefined(typeof(CompressionTypeEnum), iTemp))
						throw new InvalidOperationException("Unknown compression algorithm");
					Compression = (CompressionTypeEnum)iTemp;

					// Version 4 stores each version as 3 bytes, most significant first. The bytes
					// are reversed into the low end of a 4-byte buffer. On a little-endian
					// machine, file bytes 01 02 03 then read as 0x010203.
					if (imfileVersion == 4) {
						Byte[] buffer = new Byte[4];
						Byte[] readin = br.ReadBytes(3);
						Array.Reverse(readin);
						readin.CopyTo(buffer, 0);
						HW_Version = BitConverter.ToUInt32(buffer, 0);

						buffer = new Byte[4];
						readin = br.ReadBytes(3);
						Array.Reverse(readin);
						readin.CopyTo(buffer, 0);
						SW_Version = BitConverter.ToUInt32(buffer, 0);
						// A value of 255 or less is moved into the upper byte, so 5 becomes 0x500.
						// Larger values are kept unchanged.
						if (SW_Version <= 255)
							SW_Version = SW_Version << 8;

						// Three further bytes of the version 4 header are read and discarded,
						// keeping later fields aligned.
						br.ReadUInt16();
						br.ReadByte();
					}
					else {
						HW_Version = br.ReadUInt16();
						SW_Version = br.ReadUInt16();
						if (SW_Version <= 255)
							SW_Version = SW_Version << 8;
					}

					// The date is stored as the 64-bit form that DateTime.FromBinary decodes.
					SW_Date = DateTime.FromBinary(br.ReadInt64());

					SW_MinVersion = br.ReadUInt16();
					// This uses the same widening rule as SW_Version. For example, a stored 3
					// becomes 0x300.
					if (SW_MinVersion <= 255)
						SW_MinVersion = (UInt16)(SW_MinVersion << 8);

					SW_MaxVersion = br.ReadUInt16();
					if (SW_MaxVersion <= 255)
						SW_MaxVersion = (UInt16)(SW_MaxVersion << 8);

					// Six header bytes are consumed here so the verification type that follows is
					// read at the right offset. None of the properties are set from them.
					bTemp = br.ReadUInt32();
					br.ReadUInt16();

					iTemp = br.ReadByte();
					if (!Enum.IsDefined(typeof(VerificationDataTypeEnum), iTemp))
						throw new InvalidOperationException("Unknown verification data calculation algorithm");
					Verification.VerificationType = (VerificationDataTypeEnum)iTemp;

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
								throw new InvalidOperationException("Unsupported verification data calculation algorithm");
						}
					}

					// The CRC covers every header byte from the record start up to this point. The
					// stored 16-bit CRC follows, and after it comes the body.
					Int32 hSize = (Int32)(br.BaseStream.Position - recStart);
					Byte[] headerBytes = new Byte[hSize];
					br.BaseStream.Seek(recStart, SeekOrigin.Begin);
					br.Read(headerBytes, 0, hSize);
					UInt16 headerCrc = CRC16_CCITT.Compute(headerBytes);

					UInt16 headerStord = br.ReadUInt16();
					if (headerStord != headerCrc)
						throw new InvalidOperationException("File is corrupted");

					// Each block is a 32-bit address, a 16-bit size, a 16-bit checksum, then size
					// data bytes. Because this is a do-while, at least one block read is attempted
					// even when the body is empty.
					do {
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
						ProcessedData.Add(sect);
					} while (br.BaseStream.Position < (recStart + filePos - 32));

					// This jumps over the 32-byte digest to the next record, whether or not the
					// blocks filled the body exactly.
					br.BaseStream.Seek(recStart + filePos, SeekOrigin.Begin);
				}
			}

			// The file is read again as a whole, only after every record has parsed without an
			// exception.
			LoadFileData(filename);
		}

		private void LoadFileData(String filename) {
			FileData = File.ReadAllBytes(filename);
		}
	}
}
