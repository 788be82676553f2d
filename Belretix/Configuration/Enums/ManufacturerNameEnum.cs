/*
 * Vendors numbered TexasInstruments = 0 through Maxim = 12, then None = 0xFE and Other = 0xFF
 * outside that run.
 */
namespace Belretix.Configuration.Enums
{
    public enum ManufacturerNameEnum
    {
        TexasInstruments = 0,
        ATMEL,
        STMicroelectrnics,
        NXP,
        Freescale,
        Microchip,
        LuminaryMicro,
        Renesas,
        AnalogDevices,
        Intel,
        SiLabs,
        CypressMicroSystems,
        Maxim,
        None = 0xFE,
        Other = 0xFF,
    }
}
