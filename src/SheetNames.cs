namespace LANNOLOR.Services.Provider.OpenXML
{
    public static partial class ExtensionMethods
    {
        /// <summary>
        /// Makes <paramref name="name"/> a sheet name that Excel accepts: each of the characters
        /// : \ / ? * [ ] becomes '_', no apostrophe stands at either end, and at most 31 characters
        /// are kept.
        /// </summary>
        /// <param name="name">The sheet name to clean.</param>
        /// <returns>The cleaned sheet name.</returns>
        internal static string AsValidSheetName(this string name)
        {
            foreach (var invalidChar in new[] { ':', '\\', '/', '?', '*', '[', ']' })
                name = name.Replace(invalidChar, '_');

            name = name.Trim('\'');
            return name.Length > 31 ? name.Substring(0, 31).TrimEnd('\'') : name;
        }
    }
}
