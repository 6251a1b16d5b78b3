using System;
using System.Linq;
using System.Windows;

namespace GmailBackupTool.UI.Services
{
    /// <summary>
    /// Applies the user's selected UI theme by swapping the color resource dictionary.
    /// </summary>
    public static class ThemeManager
    {
        private const string LightColorsUri = "Styles/Colors.xaml";
        private const string DarkColorsUri  = "Styles/ColorsDark.xaml";

        /// <summary>
        /// Loads the color dictionary matching <paramref name="theme"/> ("Dark" or anything else for light).
        /// Replaces the currently-loaded color dictionary in <see cref="Application.Resources"/>.
        /// </summary>
        public static void Apply(string theme)
        {
            var app = Application.Current;
            if (app == null) return;

            var merged = app.Resources.MergedDictionaries;
            // Only the first matching dictionary is removed, so exactly one color dictionary
            // should be merged at a time.
            var existing = merged.FirstOrDefault(IsThemeDictionary);
            if (existing != null)
                merged.Remove(existing);

            // Null, or any value other than "Dark" in any casing, selects the light colors.
            var dictUri = string.Equals(theme, "Dark", StringComparison.OrdinalIgnoreCase)
                ? DarkColorsUri
                : LightColorsUri;

            // Index 0 puts the colors ahead of the other merged dictionaries. Dictionaries merged
            // later win on duplicate keys.
            merged.Insert(0, new ResourceDictionary
            {
                Source = new Uri(dictUri, UriKind.Relative)
            });
        }

        private static bool IsThemeDictionary(ResourceDictionary dictionary)
        {
            var source = dictionary.Source?.OriginalString ?? string.Empty;
            // "ColorsDark.xaml" does not end in "Colors.xaml", so both suffixes are needed.
            return source.EndsWith("Colors.xaml", StringComparison.OrdinalIgnoreCase)
                || source.EndsWith("ColorsDark.xaml", StringComparison.OrdinalIgnoreCase);
        }
    }
}
