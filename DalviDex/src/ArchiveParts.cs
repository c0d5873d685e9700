/*
 * Finds the index file behind one part of a split backup. A file name that fits neither part
 * pattern comes back as a full path, unchanged. For a part name, each possible index in the same
 * folder is checked for size, for being a reparse point, for an 8-byte ASCII header and for JSON
 * metadata whose part list names this file. The first index that passes is returned; if none does,
 * a localized FileNotFoundException is thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
namespace DalviDex {
  internal static class ArchiveParts {
    public static string Resolve(string path) {
      path = Path.GetFullPath(path);
      string name = Path.GetFileName(path);
      // Two part forms: "name.<32 hex>.part000001.dp" yields base "name" and tries name.dkf then
      // name.dk2; the legacy "name.dkf.<32 hex>.part000001" yields "name.dkf" directly.
      Match indexed = Regex.Match(name, @"^(.+)\.([0-9a-f]{32})\.part([0-9]{6})\.dp$", RegexOptions.IgnoreCase);
      Match legacy = Regex.Match(name, @"^(.+\.(?:dkf|dk2))\.([0-9a-f]{32})\.part([0-9]{6})$", RegexOptions.IgnoreCase);
      if (!indexed.Success && !legacy.Success) return path;
      string[] bases = indexed.Success ? new[]{ indexed.Groups[1].Value + ".dkf", indexed.Groups[1].Value + ".dk2" } : new[]{ legacy.Groups[1].Value };
      foreach (string baseName in bases) {
        string candidate = Path.Combine(Path.GetDirectoryName(path), baseName);
        // Only load an actual DalviDex split index. An ordinary user file that happens to share
        // the same name pattern must never become a trusted backup source.
        if (!File.Exists(candidate)) continue;
        try {
          FileInfo info = new FileInfo(candidate);
          // Skips indexes over 64 MiB and reparse points such as symbolic links or junctions.
          if (info.Length > 64L * 1024L * 1024L || (info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
          byte[] raw = File.ReadAllBytes(candidate);
          if (raw.Length < 8 || Encoding.ASCII.GetString(raw, 0, 8) != "SDSXSPL1") continue;
          var serializer = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
          // Everything after the 8-byte header is read as UTF-8 JSON; a missing "base" or "parts"
          // key, a bad cast or bad JSON throws, and the empty catch moves on to the next
          // candidate.
          var metadata = serializer.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(raw, 8, raw.Length - 8));
          if (Convert.ToString(metadata["base"]) != baseName) continue;
          foreach (object partObject in (System.Collections.IEnumerable)metadata["parts"]) {
            var part = (IDictionary<string,object>)partObject;
            // Exact, case-sensitive match of the bare part name, although the patterns above
            // ignore case.
            if (Convert.ToString(part["name"]) == name) return candidate;
          }
        } catch { }
      }
      // Reached only when no candidate exists or passes every check.
      throw new FileNotFoundException(UiLanguage.Turkish ? "Ana yedek dosyası bulunamadı. .dkf veya .dk2 dosyasını tüm parçalarla aynı klasöre koyun." : "Backup index not found. Put the .dkf or .dk2 index in the same folder as all parts.");
    }
  }
}
