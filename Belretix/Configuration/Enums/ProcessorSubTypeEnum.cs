/*
 * Subtypes are grouped by processor family, and each group restarts at 0. A value therefore has no
 * meaning without its ProcessorTypeEnum family.
 */
namespace Belretix.Configuration.Enums
{
    public enum ProcessorSubTypeEnum
    {
        AVR_ATTINY = 0,
        AVR_ATMEGA,
        AVR_ATXMEGA,

        STn_ST6 = 0,
        STn_ST7,
        STn_STM8,
        STn_ST10,

        ARM_ARM7TDMI = 0,
        ARM_ARM9,
        ARM_ARM11,
        ARM_CORTEXM3,

        PIC_PIC10_PIC12 = 0,
        PIC_PIC16,
        PIC_PIC18,
        PIC_PIC24,
        PIC_PIC32MX,
        PIC_dsPIC,
    }
}
