/*
 * Byte address codes: four small numbers from 1 to 4, and the rest ASCII letters from 'E' to 'Z'.
 * The models cast PC, panel and komputer_PC to bytes for device and service addresses.
 */
namespace Belretix.Devices.Enums
{
    public enum DeviceTypesForAddressesEnum : byte
    {
        ecoKOM_ST = 1,
        ecoKOM = 2,
        komputer_PC = 3,
        ecoLambda = 4,
        panel = (byte)'P',      // 80 / P
        modul_A = (byte)'E',    // 69 / E
        ecoSTER = (byte)'Q',    // 81 / Q
        modulB = (byte)'R',     // 82 / R
        modulC = (byte)'S',     // 83 / S
        PC = (byte)'U',         // 85 / U
        ecoNET = (byte)'V',     // 86 / V
        ecoSTER_T2 = (byte)'W', // 87 / W
        ecoSTER_T3 = (byte)'X', // 88 / X
        ISM = (byte)'Y',        // 89 / Y
        SControl_Nano_Pro = (byte)'Z' // 90 / Z
    }
}
