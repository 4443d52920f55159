using System;
using System.Linq;
using DocumentFormat.OpenXml.Spreadsheet;

namespace LANNOLOR.Services.Provider.OpenXML
{
    public static partial class ExtensionMethods
    {
        /// <summary>
        /// Makes <paramref name="name"/> a sheet name that Excel accepts: each of the characters
        /// : \ / ? * [ ] becomes '_', no apostrophe stands at either end, at most 31 characters
        /// are kept, and a name already in <paramref name="sheets"/> (case aside) gets " (2)",
        /// " (3)" and so on.
        /// </summary>
        /// <param name="name">The sheet name to clean.</param>
        /// <param name="sheets">The sheets already in the workbook.</param>
        /// <returns>The cleaned sheet name.</returns>
        internal static string AsValidSheetName(this string name, Sheets sheets)
        {
            foreach (var invalidChar in new[] { ':', '\\', '/', '?', '*', '[', ']' })
                name = name.Replace(invalidChar, '_');

            name = name.Trim('\'');
            var validName = _Cut(name, 31);
            var takenNames = sheets.Elements<Sheet>().Select(s => s.Name.Value).ToList();
            for (int copy = 2; takenNames.Contains(validName, StringComparer.OrdinalIgnoreCase); copy++)
                validName = _Cut(name, 31 - $" ({copy})".Length) + $" ({copy})";

            return validName;
        }

        private static string _Cut(string name, int length) =>
            name.Length > length ? name.Substring(0, length).TrimEnd('\'') : name;
    }
}
