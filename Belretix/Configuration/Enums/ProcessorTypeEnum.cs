/*
 * Processor families numbered MSP430 = 0 through x86 = 21; None = 0xFE and Other = 0xFF sit
 * outside that run.
 */
namespace Belretix.Configuration.Enums
{
    public enum ProcessorTypeEnum
    {
        MSP430 = 0,
        C2000,
        AVR,
        AVR32,
        MARC4,
        STn,
        uPSD,
        ARM,
        MCS_51,
        Z80,
        M68k,
        M88k,
        H8,
        SuperH,
        M16C,
        M32R,
        MAXQ,
        PIC,
        M_CORE,
        MIPS,
        PowerPC,
        x86,
        None = 0xFE,
        Other = 0xFF,
    }
}
