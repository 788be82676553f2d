/*
 * The byte values 1, 2, 4 and 8 each occupy a separate bit.
 */
namespace Belretix.Devices.Enums
{
    public enum SupportedFileTypesFor4P : byte
    {
        PFI_v1 = 1,
        PFI_v2 = 2,
        PFI_v3 = 4,
        PFI_v4 = 8
    }
}
