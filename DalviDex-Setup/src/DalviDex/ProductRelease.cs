/*
 * Holds the fixed product version and reports the Windows version as major.minor.build.UBR read
 * from the registry. It falls back to Environment.OSVersion when the key or a value is missing or
 * when reading throws.
 */
using System;
using Microsoft.Win32;

namespace DalviDex
{
    internal static class ProductRelease
    {
        public const string Version = "1.0.46";

        public static string OsVersion
        {
            get
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    {
                        if (key != null)
                        {
                            object major = key.GetValue("CurrentMajorVersionNumber");
                            object minor = key.GetValue("CurrentMinorVersionNumber");
                            string build = Convert.ToString(key.GetValue("CurrentBuildNumber"));
                            // Major, minor and build must all be present, but UBR defaults to 0.
                            // For example, 10, 0 and "19045" with no UBR give "10.0.19045.0".
                            if (major != null && minor != null && !String.IsNullOrWhiteSpace(build))
                                return Convert.ToString(major) + "." + Convert.ToString(minor)
                                    + "." + build + "." + Convert.ToString(key.GetValue("UBR", 0));
                        }
                    }
                }
                catch
                {
                }
                return Environment.OSVersion.Version.ToString();
            }
        }
    }
}
