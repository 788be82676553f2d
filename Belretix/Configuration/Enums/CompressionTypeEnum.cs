/*
 * Compression choices: None = 0, DEFLATE = 1, GZIP = 2, Other = 0xFF.
 */
namespace Belretix.Configuration.Enums
{
    public enum CompressionTypeEnum
    {
        None = 0,
        DEFLATE,
        GZIP,
        Other = 0xFF,
    }
}
