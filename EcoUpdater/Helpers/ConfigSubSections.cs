namespace EcoUpdater.Helpers
{
    /// <summary>
    /// Items of a default-configuration section in a .pfc file; each carries the payload of the
    /// request with the same code.
    /// </summary>
    public enum DefaultConfigSubSections : byte
    {
        CommonParameters = 0x11,
        CommonParametersBoundary,
        ProfilesPlaintext,
        NonEditableParameters,
        ProfileData = 0x15
    }

    /// <summary>
    /// Items of a current-configuration section in a .pfc file.
    /// </summary>
    public enum ConfigSubSections : byte
    {
        EditableParameters = 0x70
    }
}
