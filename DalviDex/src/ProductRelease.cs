/*
 * Holds the product version string and reports the Windows version as major.minor.build.UBR from
 * the registry, for example 10.0.19045.1234. UBR falls back to 0 if it is absent.
 * Environment.OSVersion is used if the key or values are missing or reading throws.
 */
using Microsoft.Win32;
using System;
using System.Security.Cryptography;

namespace DalviDex {
    static class ProductRelease {
        public const string Version = "1.0.46";
        public static string OsVersion {
            get {
                try { using(RegistryKey key = Registry.LocalMachine.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion")) { if(key != null) {
                        object major = key.GetValue("CurrentMajorVersionNumber");
                        object minor = key.GetValue("CurrentMinorVersionNumber");
                        string build = Convert.ToString(key.GetValue("CurrentBuildNumber"));
                        if(major != null && minor != null && !string.IsNullOrWhiteSpace(build))
                            return Convert.ToString(major) + "." + Convert.ToString(minor) + "." + build
                                + "." + Convert.ToString(key.GetValue("UBR", 0));
                    } }
                } catch { }
                return Environment.OSVersion.Version.ToString();
            }
        }
    }
}
