/*
 * Cipher choices numbered None = 0 through XTEA = 7, with Other fixed at 0xFF.
 */
namespace Belretix.Configuration.Enums
{
    public enum CipherTypeEnum
    {
        None = 0,
        DES,
        DES3_112,
        DES3_168,
        AES_128,
        AES_192,
        AES_256,
        XTEA,
        Other = 0xFF,
    }
}
