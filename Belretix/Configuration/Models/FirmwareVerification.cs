/*
 * Pairs a check method and its data with the start and end addresses it covers.
 */
using Belretix.Configuration.Enums;

namespace Belretix.Configuration.Models
{
    public struct FirmwareVerification
    {
        public VerificationDataTypeEnum VerificationType;
        public byte[] VerificationData;
        public uint VerStartAddr;
        public uint VerEndAddr;
    }
}
