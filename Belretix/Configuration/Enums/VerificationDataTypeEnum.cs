/*
 * Check methods numbered None = 0 through SHA_1 = 11, with Other = 0xFF.
 */
namespace Belretix.Configuration.Enums
{
    public enum VerificationDataTypeEnum
    {
        None = 0,
        ChkSum_8,
        ChkSum_16,
        ChkSum_32,
        XOR_8,
        XOR_16,
        XOR_32,
        CRC_8,
        CRC_16,
        CRC_32,
        MD5,
        SHA_1,
        Other = 0xFF,
    }
}
