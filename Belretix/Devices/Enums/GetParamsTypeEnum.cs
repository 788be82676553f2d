namespace Belretix.Devices.Enums
{
    /// <summary>
    /// Parameter sets requested by ReadConfigurationSchema, numbered as the PfcSubTypeEnum
    /// sections they fill.
    /// </summary>
    public enum GetParamsTypeEnum
    {
        StructureScheme = 2,
        EditableParamsData = 3
    }
}
