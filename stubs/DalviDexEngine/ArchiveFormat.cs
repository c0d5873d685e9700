// Stand-in for DalviDexEngine.exe (the real archive engine is not in the sources): the archive container.
//
// FORMAT of one archive file (a split set is these same bytes cut into parts, see Storage):
//   magic   8 bytes ASCII: "DKFILE01" file archive (.dkf) and writable vault (.dkv), "DSKKAS02" disk archive (.dk2)
//   salt    16 random bytes
//   iter    int32 LE, PBKDF2-HMAC-SHA256 iterations; PBKDF2(credential, salt, iter) gives 64 bytes:
//           bytes 0..31 = AES-256 key, 32..63 = HMAC-SHA256 key
//   [iter 1 = written with an SDXLOCK2 encryption-only key: 32 bytes ephemeral X25519 public key E; the credential is
//           HKDF-SHA256(X25519(e, L), salt E|L, "DalviDex lock v2"), L the lock's public key (see Credential.Lock*)]
//   check   32 bytes HMAC(macKey, header before it): a wrong credential fails here (ArchiveAuthException)
//   records until one with last=1, nothing after it:
//           int32 LE n, byte last, 16-byte IV, n bytes AES-256-CBC/PKCS7 ciphertext of ≤ 1 MiB payload stream,
//           32-byte HMAC(macKey, check|record number int64|last|IV|ciphertext)
//   The record stream carries the payload compressed with Deflate (System.IO.Compression).
// PAYLOAD (BinaryWriter strings/ints):
//   file archive / vault: string meta JSON {"kind":"files"} or {"kind":"vault","capacity":N}; then entries
//     byte tag (1 folder, 2 file, 0 end), string path ('/'-separated, relative), int64 size, int64 created,
//     modified, accessed (UTC ticks), int32 FileAttributes; a file is followed by its size bytes and their SHA-256 (32).
//   disk archive: string meta JSON (DiskImageInfo: source{kind,disk,drive}, size, mode, compression, created,
//     volumes[{Drive,Offset,Size}]); then size image bytes and their SHA-256 (32).
// SPLIT (--split-bytes N): the archive bytes are cut into parts of N bytes named "<name without ext>.<id>.partNNNNNN.dp"
//   beside the index "<name>", which holds "SDSXSPL1" + UTF-8 JSON {"base","id","version":1,"parts":[{"name","size",
//   "sha256"}],"total"} as ArchiveParts.Resolve and GoogleDriveBackup.Members read it. Readers accept the index, a plain
//   archive or any part (resolved to its index).
//
// PUBLIC API (used by DalviDexMountReader; keep stable):
//   Credential.Key(string credentialLine)      -> byte[] key material (plain password, SDXKEY1:, SDXOPEN2: give the same
//                                                  key for the same key file + password; SDXLOCK2: only writes archives,
//                                                  which then open with the SDXOPEN2:/SDXKEY1: form of its key file)
//   ArchiveWriter.Create(path, magic, credential, CompressionLevel) -> .Payload (BinaryWriter); Dispose() finishes the file
//   ArchiveReader.Open(path, credential)        -> .Magic, .Payload (BinaryReader), VerifyEnd() checks every remaining record
//   Storage.Commit(tempPath, outPath, splitBytes) / Storage.OpenRead(path) / Storage.Resolve(path)
//   FileArchive: Write* helpers and Read(reader, entry => Stream or null) -> list of ArchiveEntry (Path,IsFolder,Size,
//                Sha256,CreatedUtc,ModifiedUtc,AccessedUtc,Attributes)
//   Vault.Create(path, credential, capacity) / Vault.Open(path, credential): Items (relative '/' path -> VaultItem, case-
//                insensitive; root "" not stored), Capacity, Used, Children(folder), Move(from,to), Save() (rewrites the
//                .dkv atomically); VaultItem: Path, Name, IsFolder, Data (MemoryStream), Size, Attributes, Created/
//                Modified/AccessedUtc
//   DiskArchive.Write(outPath, credential, info, source, level, splitBytes, progress) / Read(path, credential, target or
//                null, progress) -> DiskImageInfo / ReadInfo(path, credential)
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace DalviDexEngine {
    public static class Credential {
        // The credential line as key material. SDXOPEN2 (key-file secret + password, used to open) becomes the SDXKEY1 form
        // that KeyFileSecurity.Combine gives for the same key file and password (used to create).
        public static byte[] Key(string line) {
            if (line.StartsWith("SDXLOCK2:", StringComparison.Ordinal)) throw new ArchiveAuthException("An encryption-only key cannot open archives.");
            if (line.StartsWith("SDXOPEN2:", StringComparison.Ordinal)) {
                var o = Open2(line);
                using (var mac = new HMACSHA256(o.Item1)) line = "SDXKEY1:" + Convert.ToBase64String(mac.ComputeHash(Encoding.UTF8.GetBytes("DalviDex keyfile v1\0" + o.Item2)));
            }
            return Encoding.UTF8.GetBytes(line);
        }
        // (key-file secret, password) of an SDXOPEN2 credential.
        public static Tuple<byte[], string> Open2(string line) {
            var v = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(9))));
            byte[] secret = Convert.FromBase64String(Convert.ToString(v["canary"]));
            if (secret.Length != 32) throw new ArchiveAuthException("Invalid key credential.");
            return Tuple.Create(secret, Convert.ToString(v["password"]));
        }
        // The encryption-only key pair of a key file + password: export-lock publishes the public half of this private key.
        public static X25519PrivateKeyParameters LockPrivate(string line) { using (var mac = new HMACSHA256(Key(line))) return new X25519PrivateKeyParameters(mac.ComputeHash(Encoding.ASCII.GetBytes("DalviDex lock v2"))); }
        internal static byte[] LockShared(X25519PrivateKeyParameters own, byte[] other, byte[] ephemeral, byte[] lockKey) {
            byte[] secret = new byte[32], key = new byte[32]; own.GenerateSecret(new X25519PublicKeyParameters(other), secret, 0);
            var hkdf = new HkdfBytesGenerator(new Sha256Digest()); hkdf.Init(new HkdfParameters(secret, ephemeral.Concat(lockKey).ToArray(), Encoding.ASCII.GetBytes("DalviDex lock v2"))); hkdf.GenerateBytes(key, 0, 32); return key;
        }
        internal static byte[] Derive(byte[] material, byte[] salt, int iterations) {
            using (var kdf = new Rfc2898DeriveBytes(material, salt, iterations, HashAlgorithmName.SHA256)) return kdf.GetBytes(64);
        }
    }

    // What the streams here leave unsupported: each overrides only the direction it serves.
    abstract class PlainStream : Stream {
        public override void Flush() { }
        public override bool CanRead => false; public override bool CanSeek => false; public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException(); public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] b, int o, int c) => throw new NotSupportedException(); public override void Write(byte[] b, int o, int c) => throw new NotSupportedException();
        public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
    }

    // Write side of the record stream: plaintext in, header + authenticated encrypted records out.
    sealed class EncryptingStream : PlainStream {
        const int Chunk = 1 << 20;
        readonly Stream output; readonly byte[] encKey, macKey, check; readonly MemoryStream buffer = new MemoryStream();
        long index; bool closed;
        public EncryptingStream(Stream output, string magic, string credential) {
            this.output = output;
            byte[] salt = new byte[16], ephemeral = new byte[0], material; using (var r = RandomNumberGenerator.Create()) r.GetBytes(salt);
            int iter = 20000;
            if (credential.StartsWith("SDXLOCK2:", StringComparison.Ordinal)) {
                // Encryption-only: a fresh key pair agrees the archive key with the lock, whose private half is not here.
                var lockFile = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Convert.FromBase64String(credential.Substring(9))));
                byte[] lockKey = Convert.FromBase64String(Convert.ToString(lockFile["public"])); var own = new X25519PrivateKeyParameters(new SecureRandom());
                ephemeral = own.GeneratePublicKey().GetEncoded(); material = Credential.LockShared(own, lockKey, ephemeral, lockKey); iter = 1;
            } else material = Credential.Key(credential);
            byte[] keys = Credential.Derive(material, salt, iter);
            encKey = keys.Take(32).ToArray(); macKey = keys.Skip(32).ToArray();
            var header = new MemoryStream(); header.Write(Encoding.ASCII.GetBytes(magic), 0, 8); header.Write(salt, 0, 16); header.Write(BitConverter.GetBytes(iter), 0, 4); header.Write(ephemeral, 0, ephemeral.Length);
            using (var mac = new HMACSHA256(macKey)) check = mac.ComputeHash(header.ToArray());
            header.Write(check, 0, 32); output.Write(header.ToArray(), 0, (int)header.Length);
        }
        public Exception Failure; // see DecryptingStream.Failure
        public override void Write(byte[] data, int offset, int count) {
            try { Add(data, offset, count); } catch (Exception e) { Failure = e; throw; }
        }
        void Add(byte[] data, int offset, int count) {
            while (count > 0) {
                int n = (int)Math.Min(count, Chunk - buffer.Length); buffer.Write(data, offset, n); offset += n; count -= n;
                if (buffer.Length == Chunk) Emit(false);
            }
        }
        void Emit(bool last) {
            byte[] iv = new byte[16]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(iv);
            byte[] cipher;
            using (var aes = Aes.Create()) { aes.Key = encKey; aes.IV = iv; using (var e = aes.CreateEncryptor()) cipher = e.TransformFinalBlock(buffer.GetBuffer(), 0, (int)buffer.Length); }
            byte[] tag = Records.Tag(macKey, check, index++, last, iv, cipher);
            output.Write(BitConverter.GetBytes(cipher.Length), 0, 4); output.WriteByte((byte)(last ? 1 : 0));
            output.Write(iv, 0, 16); output.Write(cipher, 0, cipher.Length); output.Write(tag, 0, 32);
            buffer.SetLength(0);
        }
        protected override void Dispose(bool disposing) {
            if (disposing && !closed) { closed = true; try { if (Failure == null) Emit(true); } finally { output.Dispose(); } }
            base.Dispose(disposing);
        }
        public override bool CanWrite => true;
    }

    // Read side: checks the header and every record before handing out its plaintext; EOF only after the last record.
    sealed class DecryptingStream : PlainStream {
        readonly Stream input; readonly byte[] encKey, macKey, check; byte[] plain = new byte[0]; int pos; long index; bool ended;
        public readonly string Magic;
        public DecryptingStream(Stream input, string credential) {
            this.input = input;
            byte[] header = Records.ReadExactly(input, 28);
            Magic = Encoding.ASCII.GetString(header, 0, 8);
            if (Magic != FileArchive.Magic && Magic != DiskArchive.Magic) throw new InvalidDataException("Unsupported or damaged encrypted backup.");
            int iter = BitConverter.ToInt32(header, 24);
            if (iter != 1 && (iter < 1000 || iter > 10000000)) throw new ArchiveAuthException("Damaged archive header.");
            byte[] material;
            if (iter == 1) {
                // Written with an encryption-only key: only the private key of its key file and password opens it.
                byte[] ephemeral = Records.ReadExactly(input, 32); header = header.Concat(ephemeral).ToArray();
                var own = Credential.LockPrivate(credential); material = Credential.LockShared(own, ephemeral, ephemeral, own.GeneratePublicKey().GetEncoded());
            } else material = Credential.Key(credential);
            byte[] keys = Credential.Derive(material, header.Skip(8).Take(16).ToArray(), iter);
            encKey = keys.Take(32).ToArray(); macKey = keys.Skip(32).ToArray();
            check = Records.ReadExactly(input, 32);
            using (var mac = new HMACSHA256(macKey)) if (!Records.Same(mac.ComputeHash(header), check)) throw new ArchiveAuthException("The header authentication failed.");
        }
        // Mono's DeflateStream reads through a native callback that turns exceptions into end of data, so the failure is
        // kept here and rethrown by GuardStream above the DeflateStream.
        public Exception Failure;
        public override int Read(byte[] data, int offset, int count) {
            try { return ReadRecord(data, offset, count); } catch (Exception e) { Failure = e; throw; }
        }
        int ReadRecord(byte[] data, int offset, int count) {
            while (pos == plain.Length) {
                if (ended) return 0;
                OperationControlFile.Check();
                byte[] head = Records.ReadExactly(input, 21);
                int n = BitConverter.ToInt32(head, 0); bool last = head[4] == 1;
                if (n < 16 || n > (1 << 20) + 16 || head[4] > 1) throw new ArchiveAuthException("A record header is damaged.");
                byte[] iv = head.Skip(5).ToArray(), cipher = Records.ReadExactly(input, n), tag = Records.ReadExactly(input, 32);
                if (!Records.Same(Records.Tag(macKey, check, index++, last, iv, cipher), tag)) throw new ArchiveAuthException("Record " + (index - 1) + " failed authentication.");
                using (var aes = Aes.Create()) { aes.Key = encKey; aes.IV = iv; using (var d = aes.CreateDecryptor()) plain = d.TransformFinalBlock(cipher, 0, n); }
                pos = 0;
                if (last) { ended = true; if (input.ReadByte() != -1) throw new ArchiveAuthException("Data follows the last record."); }
            }
            int k = Math.Min(count, plain.Length - pos); Buffer.BlockCopy(plain, pos, data, offset, k); pos += k; return k;
        }
        protected override void Dispose(bool disposing) { if (disposing) input.Dispose(); base.Dispose(disposing); }
        public override bool CanRead => true;
    }

    static class Records {
        public static byte[] Tag(byte[] macKey, byte[] check, long index, bool last, byte[] iv, byte[] cipher) {
            using (var mac = new HMACSHA256(macKey)) {
                var head = check.Concat(BitConverter.GetBytes(index)).Concat(new[] { (byte)(last ? 1 : 0) }).Concat(iv).ToArray();
                mac.TransformBlock(head, 0, head.Length, null, 0); mac.TransformFinalBlock(cipher, 0, cipher.Length); return mac.Hash;
            }
        }
        public static bool Same(byte[] a, byte[] b) { int d = a.Length ^ b.Length; for (int i = 0; i < Math.Min(a.Length, b.Length); i++) d |= a[i] ^ b[i]; return d == 0; }
        public static byte[] ReadExactly(Stream s, int n) {
            byte[] b = new byte[n]; int r = 0;
            while (r < n) { int k = s.Read(b, r, n - r); if (k == 0) throw new ArchiveAuthException("The archive is truncated."); r += k; }
            return b;
        }
    }

    public sealed class ArchiveWriter : IDisposable {
        public readonly BinaryWriter Payload; readonly EncryptingStream records;
        ArchiveWriter(EncryptingStream records, CompressionLevel level) { this.records = records; Payload = new BinaryWriter(new GuardStream(new DeflateStream(records, level), () => records.Failure), Encoding.UTF8); }
        public static ArchiveWriter Create(string path, string magic, string credential, CompressionLevel level) {
            var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
            return new ArchiveWriter(new EncryptingStream(file, magic, credential), level);
        }
        public void Dispose() { Payload.Dispose(); GuardStream.Rethrow(records.Failure); }
    }

    // Passes reads and writes through and rethrows a failure that the stream below (through DeflateStream) recorded.
    sealed class GuardStream : PlainStream {
        readonly Stream inner; readonly Func<Exception> failure;
        public GuardStream(Stream inner, Func<Exception> failure) { this.inner = inner; this.failure = failure; }
        public static void Rethrow(Exception e) { if (e != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e).Throw(); }
        public override int Read(byte[] b, int o, int c) { int n; try { n = inner.Read(b, o, c); } catch { Rethrow(failure()); throw; } Rethrow(failure()); return n; }
        public override void Write(byte[] b, int o, int c) { try { inner.Write(b, o, c); } catch { Rethrow(failure()); throw; } Rethrow(failure()); }
        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
        public override void Flush() { inner.Flush(); }
        public override bool CanRead => inner.CanRead; public override bool CanWrite => inner.CanWrite;
    }

    public sealed class ArchiveReader : IDisposable {
        readonly DecryptingStream records;
        public readonly BinaryReader Payload;
        public string Magic => records.Magic;
        ArchiveReader(DecryptingStream records) { this.records = records; Payload = new BinaryReader(new GuardStream(new DeflateStream(records, CompressionMode.Decompress), () => records.Failure), Encoding.UTF8); }
        public static ArchiveReader Open(string path, string credential) { return new ArchiveReader(new DecryptingStream(Storage.OpenRead(path), credential)); }
        // Reads and authenticates the records after the payload's end, up to the last one.
        public void VerifyEnd() { GuardStream.Rethrow(records.Failure); byte[] b = new byte[65536]; while (records.Read(b, 0, b.Length) > 0) { } }
        public void Dispose() { Payload.Dispose(); }
    }

    // Where the archive bytes live: one file, or a split index with its parts.
    public static class Storage {
        const string SplitMagic = "SDSXSPL1";
        // Moves a finished temporary archive to outPath, cut into parts when splitBytes > 0.
        public static void Commit(string temp, string outPath, long splitBytes) {
            if (File.Exists(outPath)) throw new IOException("The output already exists: " + outPath);
            long length = new FileInfo(temp).Length;
            if (splitBytes <= 0 || length <= splitBytes) { File.Move(temp, outPath); return; }
            string dir = Path.GetDirectoryName(Path.GetFullPath(outPath)), name = Path.GetFileName(outPath), id = Guid.NewGuid().ToString("N");
            var parts = new List<object>();
            using (var input = File.OpenRead(temp)) {
                byte[] buffer = new byte[1 << 20];
                for (int i = 1; input.Position < length; i++) {
                    string part = Path.GetFileNameWithoutExtension(name) + "." + id + ".part" + i.ToString("D6") + ".dp";
                    long size = Math.Min(splitBytes, length - input.Position), left = size;
                    using (var sha = SHA256.Create()) using (var o = new FileStream(Path.Combine(dir, part), FileMode.CreateNew)) {
                        while (left > 0) { int n = input.Read(buffer, 0, (int)Math.Min(buffer.Length, left)); o.Write(buffer, 0, n); sha.TransformBlock(buffer, 0, n, null, 0); left -= n; }
                        sha.TransformFinalBlock(buffer, 0, 0);
                        parts.Add(new Dictionary<string, object> { { "name", part }, { "size", size }, { "sha256", Hex(sha.Hash) } });
                    }
                }
            }
            string json = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "base", name }, { "id", id }, { "version", 1 }, { "parts", parts }, { "total", length } });
            File.WriteAllBytes(outPath, Encoding.ASCII.GetBytes(SplitMagic).Concat(new UTF8Encoding(false).GetBytes(json)).ToArray());
            File.Delete(temp);
        }
        // A selected part maps to the index beside it that lists it; any other path stays.
        public static string Resolve(string path) {
            path = Path.GetFullPath(path); string name = Path.GetFileName(path);
            Match m = Regex.Match(name, @"^(.+)\.([0-9a-f]{32})\.part([0-9]{6})\.dp$", RegexOptions.IgnoreCase), old = Regex.Match(name, @"^(.+\.(?:dkf|dk2))\.([0-9a-f]{32})\.part([0-9]{6})$", RegexOptions.IgnoreCase);
            if (!m.Success && !old.Success) return path;
            foreach (string b in m.Success ? new[] { m.Groups[1].Value + ".dkf", m.Groups[1].Value + ".dk2" } : new[] { old.Groups[1].Value }) {
                string candidate = Path.Combine(Path.GetDirectoryName(path), b);
                if (File.Exists(candidate) && Parts(candidate)?.Contains(path, StringComparer.OrdinalIgnoreCase) == true) return candidate;
            }
            throw new FileNotFoundException("Backup index not found. Put the .dkf or .dk2 index in the same folder as all parts.");
        }
        // Full paths of the parts of a split index (checked as GoogleDriveBackup.Members checks them), or null for a plain file.
        public static List<string> Parts(string index) {
            byte[] raw = File.ReadAllBytes(index);
            if (raw.Length < 8 || Encoding.ASCII.GetString(raw, 0, 8) != SplitMagic) return null;
            var v = new JavaScriptSerializer { MaxJsonLength = 64 << 20 }.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(raw, 8, raw.Length - 8));
            string name = Path.GetFileName(index), id = Convert.ToString(v["id"]);
            if (Convert.ToString(v["base"]) != name || !Regex.IsMatch(id, "^[a-f0-9]{32}$") || Convert.ToInt32(v["version"]) != 1) throw new InvalidDataException("Invalid split index.");
            var result = new List<string>(); long total = 0; int i = 0;
            foreach (Dictionary<string, object> p in (IEnumerable)v["parts"]) {
                i++; string part = Convert.ToString(p["name"]);
                if (part != name + "." + id + ".part" + i.ToString("D6") && part != Path.GetFileNameWithoutExtension(name) + "." + id + ".part" + i.ToString("D6") + ".dp") throw new InvalidDataException("Unsafe split member.");
                string full = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(index)), part);
                if (!File.Exists(full) || new FileInfo(full).Length != Convert.ToInt64(p["size"])) throw new InvalidDataException("Missing or invalid split part: " + part);
                total += Convert.ToInt64(p["size"]); result.Add(full);
            }
            if (i == 0 || total != Convert.ToInt64(v["total"])) throw new InvalidDataException("Invalid split total.");
            return result;
        }
        public static Stream OpenRead(string path) {
            path = Resolve(path);
            var parts = Parts(path);
            return parts == null ? (Stream)File.OpenRead(path) : new ConcatStream(parts, ReportParts);
        }
        // When set (by the engine), reading a split set prints DALVIDEX_PART_PROGRESS={"done","total","part","parts","elapsed",
        // "rate","phase":"part-verify"} on stderr as each part is finished (protocols.md §1.6).
        public static bool ReportParts;
        public static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }
    }

    sealed class ConcatStream : PlainStream {
        readonly List<string> parts; readonly bool report; readonly long total; readonly DateTime start = DateTime.UtcNow; Stream current; int next; long done;
        public ConcatStream(List<string> parts, bool report) { this.parts = parts; this.report = report; total = parts.Sum(p => new FileInfo(p).Length); }
        public override int Read(byte[] b, int o, int c) {
            while (true) {
                if (current == null) { if (next == parts.Count) return 0; current = File.OpenRead(parts[next++]); }
                int n = current.Read(b, o, c); if (n > 0) { done += n; return n; }
                current.Dispose(); current = null;
                double elapsed = Math.Max((DateTime.UtcNow - start).TotalSeconds, 0.001);
                if (report) Console.Error.WriteLine("DALVIDEX_PART_PROGRESS=" + new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "done", done }, { "total", total }, { "part", next }, { "parts", parts.Count }, { "elapsed", elapsed }, { "rate", done / elapsed }, { "phase", "part-verify" } }));
            }
        }
        protected override void Dispose(bool disposing) { current?.Dispose(); base.Dispose(disposing); }
        public override bool CanRead => true;
    }

    public sealed class ArchiveEntry {
        public string Path, Sha256; public bool IsFolder; public long Size; public int Attributes;
        public DateTime CreatedUtc, ModifiedUtc, AccessedUtc;
    }

    public static class FileArchive {
        public const string Magic = "DKFILE01";
        public static void WriteMeta(BinaryWriter w, Dictionary<string, object> meta) { w.Write(new JavaScriptSerializer().Serialize(meta)); }
        public static Dictionary<string, object> ReadMeta(BinaryReader r) { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(r.ReadString()); }
        static void Head(BinaryWriter w, ArchiveEntry e) {
            w.Write((byte)(e.IsFolder ? 1 : 2)); w.Write(e.Path); w.Write(e.Size);
            w.Write(e.CreatedUtc.Ticks); w.Write(e.ModifiedUtc.Ticks); w.Write(e.AccessedUtc.Ticks); w.Write(e.Attributes);
        }
        public static void WriteFolder(BinaryWriter w, ArchiveEntry e) { Head(w, e); }
        // Writes the entry and exactly e.Size bytes of content, then their SHA-256 (also stored in e.Sha256).
        public static void WriteFile(BinaryWriter w, ArchiveEntry e, Stream content, Action<long> progress = null) {
            Head(w, e);
            byte[] buffer = new byte[1 << 20]; long left = e.Size;
            using (var sha = SHA256.Create()) {
                while (left > 0) {
                    int n = content.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                    if (n == 0) throw new IOException("The file changed while it was read: " + e.Path);
                    w.Write(buffer, 0, n); sha.TransformBlock(buffer, 0, n, null, 0); left -= n; progress?.Invoke(n);
                }
                sha.TransformFinalBlock(buffer, 0, 0); w.Write(sha.Hash); e.Sha256 = Storage.Hex(sha.Hash);
            }
        }
        public static void WriteEnd(BinaryWriter w) { w.Write((byte)0); }
        // Reads every entry after the meta; for each file, target(entry) gives a stream for its content or null to skip it.
        // The content's SHA-256 is checked against the stored one.
        public static List<ArchiveEntry> Read(BinaryReader r, Func<ArchiveEntry, Stream> target, Action<long> progress = null) {
            var list = new List<ArchiveEntry>(); byte[] buffer = new byte[1 << 20];
            for (byte tag; (tag = r.ReadByte()) != 0;) {
                if (tag > 2) throw new ArchiveAuthException("Damaged catalogue.");
                var e = new ArchiveEntry { IsFolder = tag == 1, Path = r.ReadString(), Size = r.ReadInt64(), CreatedUtc = new DateTime(r.ReadInt64(), DateTimeKind.Utc), ModifiedUtc = new DateTime(r.ReadInt64(), DateTimeKind.Utc), AccessedUtc = new DateTime(r.ReadInt64(), DateTimeKind.Utc), Attributes = r.ReadInt32() };
                if (!e.IsFolder) {
                    Stream output = target?.Invoke(e);
                    using (var sha = SHA256.Create()) {
                        for (long left = e.Size; left > 0;) {
                            int n = r.Read(buffer, 0, (int)Math.Min(buffer.Length, left)); if (n == 0) throw new ArchiveAuthException("The archive is truncated.");
                            output?.Write(buffer, 0, n); sha.TransformBlock(buffer, 0, n, null, 0); left -= n; progress?.Invoke(n);
                        }
                        sha.TransformFinalBlock(buffer, 0, 0); output?.Dispose();
                        if (!Records.Same(sha.Hash, r.ReadBytes(32))) throw new ArchiveAuthException("Content of " + e.Path + " does not match its hash.");
                        e.Sha256 = Storage.Hex(sha.Hash);
                    }
                }
                list.Add(e);
            }
            return list;
        }
    }

    public sealed class VaultItem {
        public string Path; public bool IsFolder; public MemoryStream Data; public FileAttributes Attributes;
        public DateTime CreatedUtc, ModifiedUtc, AccessedUtc;
        public string Name => Path.Substring(Path.LastIndexOf('/') + 1);
        public long Size => IsFolder ? 0 : Data.Length;
    }

    // A writable vault (.dkv): the whole tree is held in memory while open and written back by Save().
    public sealed class Vault {
        readonly string path, credential;
        public long Capacity;
        public readonly SortedDictionary<string, VaultItem> Items = new SortedDictionary<string, VaultItem>(StringComparer.OrdinalIgnoreCase);
        Vault(string path, string credential, long capacity) { this.path = path; this.credential = credential; Capacity = capacity; }
        public long Used => Items.Values.Sum(i => i.Size);
        public static Vault Create(string path, string credential, long capacity) {
            if (File.Exists(path)) throw new IOException("The vault already exists: " + path);
            var v = new Vault(path, credential, capacity); v.Save(); return v;
        }
        public static Vault Open(string path, string credential) {
            using (var a = ArchiveReader.Open(path, credential)) {
                if (a.Magic != FileArchive.Magic) throw new InvalidDataException("Not a vault.");
                var meta = FileArchive.ReadMeta(a.Payload);
                var v = new Vault(path, credential, meta.ContainsKey("capacity") ? Convert.ToInt64(meta["capacity"]) : 21474836480L);
                var data = new Dictionary<string, MemoryStream>();
                foreach (var e in FileArchive.Read(a.Payload, e => data[e.Path] = new MemoryStream()))
                    v.Items[e.Path] = new VaultItem { Path = e.Path, IsFolder = e.IsFolder, Data = e.IsFolder ? null : new MemoryStream(data[e.Path].ToArray()), Attributes = (FileAttributes)e.Attributes, CreatedUtc = e.CreatedUtc, ModifiedUtc = e.ModifiedUtc, AccessedUtc = e.AccessedUtc };
                a.VerifyEnd(); return v;
            }
        }
        // Direct children of a folder ("" = root).
        public IEnumerable<VaultItem> Children(string folder) {
            string prefix = folder == "" ? "" : folder + "/";
            return Items.Values.Where(i => i.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && i.Path.IndexOf('/', prefix.Length) < 0 && i.Path.Length > prefix.Length).ToList();
        }
        // Renames an item and everything below it; an item already at the target is replaced.
        public void Move(string from, string to) {
            foreach (var i in Items.Values.Where(i => i.Path.Equals(from, StringComparison.OrdinalIgnoreCase) || i.Path.StartsWith(from + "/", StringComparison.OrdinalIgnoreCase)).ToList()) {
                Items.Remove(i.Path); i.Path = to + i.Path.Substring(from.Length); Items[i.Path] = i;
            }
        }
        public void Save() {
            string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try {
                using (var w = ArchiveWriter.Create(temp, FileArchive.Magic, credential, CompressionLevel.Fastest)) {
                    FileArchive.WriteMeta(w.Payload, new Dictionary<string, object> { { "kind", "vault" }, { "capacity", Capacity } });
                    foreach (var i in Items.Values) {
                        var e = new ArchiveEntry { Path = i.Path, IsFolder = i.IsFolder, Size = i.Size, Attributes = (int)i.Attributes, CreatedUtc = i.CreatedUtc, ModifiedUtc = i.ModifiedUtc, AccessedUtc = i.AccessedUtc };
                        if (i.IsFolder) FileArchive.WriteFolder(w.Payload, e); else FileArchive.WriteFile(w.Payload, e, new MemoryStream(i.Data.ToArray()));
                    }
                    FileArchive.WriteEnd(w.Payload);
                }
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }

    public sealed class VolumeInfo { public string Drive; public long Offset, Size; }
    public sealed class DiskImageInfo {
        public string Kind, Drive, Mode, Compression, Created; public int Disk = -1; public long Size;
        public string Sha256; // of the image bytes, set by DiskArchive.Read (not stored in the metadata)
        public List<VolumeInfo> Volumes = new List<VolumeInfo>();
        public string Json() {
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                { "source", new Dictionary<string, object> { { "kind", Kind }, { "disk", Disk }, { "drive", Drive } } }, { "size", Size },
                { "mode", Mode }, { "compression", Compression }, { "created", Created },
                { "volumes", Volumes.Select(v => new Dictionary<string, object> { { "Drive", v.Drive }, { "Offset", v.Offset }, { "Size", v.Size } }).ToList() } });
        }
        public static DiskImageInfo Parse(string json) {
            var v = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json); var s = (Dictionary<string, object>)v["source"];
            return new DiskImageInfo { Kind = (string)s["kind"], Disk = Convert.ToInt32(s["disk"]), Drive = (string)s["drive"], Size = Convert.ToInt64(v["size"]), Mode = (string)v["mode"], Compression = (string)v["compression"], Created = (string)v["created"],
                Volumes = ((ArrayList)v["volumes"]).Cast<Dictionary<string, object>>().Select(x => new VolumeInfo { Drive = (string)x["Drive"], Offset = Convert.ToInt64(x["Offset"]), Size = Convert.ToInt64(x["Size"]) }).ToList() };
        }
    }

    public static class DiskArchive {
        public const string Magic = "DSKKAS02";
        // Writes info.Size bytes of source as a disk archive at outPath (split when splitBytes > 0); nothing is left on failure.
        public static void Write(string outPath, string credential, DiskImageInfo info, Stream source, CompressionLevel level, long splitBytes, Action<long> progress) {
            string temp = outPath + ".tmp-" + Guid.NewGuid().ToString("N");
            try {
                using (var w = ArchiveWriter.Create(temp, Magic, credential, level)) {
                    w.Payload.Write(info.Json());
                    byte[] buffer = new byte[1 << 20];
                    using (var sha = SHA256.Create()) {
                        for (long left = info.Size; left > 0;) {
                            int n = source.Read(buffer, 0, (int)Math.Min(buffer.Length, left)); if (n == 0) throw new IOException("The source ended early.");
                            w.Payload.Write(buffer, 0, n); sha.TransformBlock(buffer, 0, n, null, 0); left -= n; progress?.Invoke(n);
                        }
                        sha.TransformFinalBlock(buffer, 0, 0); w.Payload.Write(sha.Hash);
                    }
                }
                Storage.Commit(temp, outPath, splitBytes);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        public static DiskImageInfo ReadInfo(string path, string credential) {
            using (var a = ArchiveReader.Open(path, credential)) { if (a.Magic != Magic) throw new InvalidDataException("Not a disk archive."); return DiskImageInfo.Parse(a.Payload.ReadString()); }
        }
        // Authenticates the whole archive; the image bytes go to target when it is not null.
        public static DiskImageInfo Read(string path, string credential, Stream target, Action<long> progress) {
            using (var a = ArchiveReader.Open(path, credential)) {
                if (a.Magic != Magic) throw new InvalidDataException("Not a disk archive.");
                var info = DiskImageInfo.Parse(a.Payload.ReadString());
                byte[] buffer = new byte[1 << 20];
                using (var sha = SHA256.Create()) {
                    for (long left = info.Size; left > 0;) {
                        int n = a.Payload.Read(buffer, 0, (int)Math.Min(buffer.Length, left)); if (n == 0) throw new ArchiveAuthException("The archive is truncated.");
                        target?.Write(buffer, 0, n); sha.TransformBlock(buffer, 0, n, null, 0); left -= n; progress?.Invoke(n);
                    }
                    sha.TransformFinalBlock(buffer, 0, 0);
                    if (!Records.Same(sha.Hash, a.Payload.ReadBytes(32))) throw new ArchiveAuthException("Image hash mismatch.");
                    info.Sha256 = Storage.Hex(sha.Hash);
                }
                a.VerifyEnd(); return info;
            }
        }
    }
}
