/*
 * Picks the UI language code "tr" or "en". A valid value in the per-user language file wins;
 * otherwise the culture's two-letter name decides, and every culture other than Turkish gets
 * English.
 */
using System;
using System.Globalization;
using System.IO;

namespace DalviDex
{
    internal static class LanguagePreference
    {
        internal static string Resolve(string path, CultureInfo culture)
        {
            try
            {
                // A missing or unreadable file throws here, and any other content is ignored, so
                // both fall through to the culture check.
                string value = File.ReadAllText(path).Trim().ToLowerInvariant();
                if (value == "tr" || value == "en")
                    return value;
            }
            catch
            {
            }

            return culture.TwoLetterISOLanguageName == "tr" ? "tr" : "en";
        }

        internal static string Current
        {
            get
            {
                string data = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Resolve(Path.Combine(data, "DalviDex", "language.txt"), CultureInfo.CurrentUICulture);
            }
        }
    }
}
