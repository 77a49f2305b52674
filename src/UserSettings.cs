/*
 * Keeps per-user preferences under a key in HKEY_CURRENT_USER. Load starts from the defaults and
 * replaces each value only when the stored one is present and valid; it ignores I/O, access and
 * security errors so the program can still start. Save writes every value back and ignores the
 * same errors. Sizes are stored as invariant round-trip strings and the mode as a DWORD.
 */
using System;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SvgPdf
{
    sealed class UserSettings
    {
        internal const string DefaultPath = @"Software\Zalrotia\SVG-PDF converter";
        private readonly string registryPath;
        /// <summary>
        /// Load only accepts values from 0 to 2.
        /// </summary>
        public int SizeMode;
        /// <summary>
        /// True unless the stored anchor is exactly "height".
        /// </summary>
        public bool AnchorWidth = true;
        /// <summary>
        /// These defaults match the fallbacks Load uses for a missing or invalid value.
        /// </summary>
        public double Width = 95.0, Height = 100.0;
        public string Destination = "", InputFolder = "";
        public string Language = "cs";

        /// <summary>
        /// With a private constructor, instances come only from Load, so registryPath is always
        /// set.
        /// </summary>
        private UserSettings(string path) { registryPath = path; }

        public static UserSettings Load(string path = DefaultPath)
        {
            UserSettings settings = new UserSettings(path);
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
                {
                    if (key == null) return settings;
                    int mode;
                    // Convert.ToString accepts the mode whether it is stored as a DWORD or as a
                    // string.
                    if (int.TryParse(Convert.ToString(key.GetValue("SizeMode")), out mode) && mode >= 0 && mode <= 2)
                        settings.SizeMode = mode;
                    settings.AnchorWidth = Convert.ToString(key.GetValue("Anchor", "width")) != "height";
                    settings.Width = ReadSize(key, "Width", 95.0);
                    settings.Height = ReadSize(key, "Height", 100.0);
                    // A value that is not a string becomes empty.
                    settings.Destination = key.GetValue("Destination", "") as string ?? "";
                    settings.InputFolder = key.GetValue("InputFolder", "") as string ?? "";
                    // Any value other than "en" falls back to "cs".
                    settings.Language = Convert.ToString(key.GetValue("Language", "cs")) == "en" ? "en" : "cs";
                }
            }
            catch (System.IO.IOException) { }
            catch (System.UnauthorizedAccessException) { }
            catch (System.Security.SecurityException) { }
            return settings;
        }

        /// <summary>
        /// The 1 to 2000 range matches the page-size limit in SvgSource.Read.
        /// </summary>
        private static double ReadSize(RegistryKey key, string name, double fallback)
        {
            double value;
            return double.TryParse(Convert.ToString(key.GetValue(name)), NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
                !double.IsNaN(value) && !double.IsInfinity(value) && value >= 1 && value <= 2000 ? value : fallback;
        }

        public void Save()
        {
            try
            {
                // CreateSubKey opens the key, or creates it on first save.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(registryPath))
                {
                    key.SetValue("SizeMode", SizeMode, RegistryValueKind.DWord);
                    key.SetValue("Anchor", AnchorWidth ? "width" : "height");
                    // The "R" format lets a later Load parse back exactly the same double.
                    key.SetValue("Width", Width.ToString("R", CultureInfo.InvariantCulture));
                    key.SetValue("Height", Height.ToString("R", CultureInfo.InvariantCulture));
                    key.SetValue("Destination", Destination);
                    key.SetValue("InputFolder", InputFolder);
                    key.SetValue("Language", Language);
                }
            }
            catch (System.IO.IOException) { }
            catch (System.UnauthorizedAccessException) { }
            catch (System.Security.SecurityException) { }
        }
    }
}
