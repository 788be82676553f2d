namespace I18nResources
{
    /// <summary>
    /// Looks a text up by its resource key, for callers that hold the key as a string (the Display
    /// names of enums). The text comes in the current UI culture, or in Resources.Culture when set.
    /// A key with no text in Resources is returned as it is.
    /// </summary>
    public static class TranslatorHelper
    {
        public static string GetByName(string name)
        {
            return Resources.ResourceManager.GetString(name, Resources.Culture) ?? name;
        }
    }
}
