// Stand-in for DalviDexEngine.exe (the real archive engine is not in the sources): export-lock (protocols.md §2.12).
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DalviDexEngine {
    static class KeyCommands {
        // --password-stdin export-lock --out x.sdxlock; stdin an SDXOPEN2: credential (key-file secret + password).
        // Writes the encryption-only public key: X25519 public key of the private key Credential.LockPrivate derives from them.
        public static int ExportLock(string[] args) {
            string output = Program.Required(args, "--out"), line = Program.ReadCredential();
            if (!line.StartsWith("SDXOPEN2:", StringComparison.Ordinal)) throw new InvalidOperationException("export-lock needs the original key file and its password.");
            if (File.Exists(output)) throw new IOException("The output already exists: " + output);
            byte[] pub = Credential.LockPrivate(line).GeneratePublicKey().GetEncoded();
            string fingerprint; using (var sha = SHA256.Create()) fingerprint = Storage.Hex(sha.ComputeHash(pub));
            File.WriteAllText(output, Progress.Json(new Dictionary<string, object> { { "public", Convert.ToBase64String(pub) }, { "version", 2 }, { "suite", "X25519-HKDF-SHA256-AES256GCM" }, { "fingerprint", fingerprint } }), new UTF8Encoding(false));
            Console.WriteLine(output);
            return 0;
        }
    }
}
