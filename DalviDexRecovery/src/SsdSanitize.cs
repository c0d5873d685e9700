/*
 * Sends the NVMe Sanitize admin command to a physical disk through IOCTL_STORAGE_PROTOCOL_COMMAND,
 * and only when running under Windows PE. BuildCommand produces one buffer holding an 80-byte
 * request header followed by the 64-byte NVMe command. Sanitize passes that buffer as both input
 * and output, then reads the returned status fields. When the command was refused or never sent,
 * it raises SanitizeRejectedException; outcomes that cannot be confirmed raise Win32Exception or
 * InvalidOperationException.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace DalviDexRecovery
{
    /// <summary>
    /// Derives from InvalidOperationException, so a catch of that base type also catches the
    /// unconfirmed-result case thrown at the end of Sanitize.
    /// </summary>
    internal sealed class SanitizeRejectedException : InvalidOperationException
    {
        public SanitizeRejectedException(string message) : base(message) { }
    }

    internal static class SsdSanitize
    {
        /// <summary>
        /// Win32 values for GENERIC_READ | GENERIC_WRITE, OPEN_EXISTING and
        /// IOCTL_STORAGE_PROTOCOL_COMMAND.
        /// </summary>
        const uint GenericReadWrite = 0xC0000000, OpenExisting = 3, IoctlStorageProtocolCommand = 0x002DD3C0;
        /// <summary>
        /// Offset of the NVMe command inside the request buffer; the command itself is a 64-byte
        /// submission entry.
        /// </summary>
        const int HeaderSize = 80;
        const int NvmeCommandSize = 64;

        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        static extern IntPtr CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError=true)]
        static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32.dll", SetLastError=true)]
        static extern bool DeviceIoControl(IntPtr handle, uint code, byte[] input, int inputLength, byte[] output, int outputLength, out int returned, IntPtr overlapped);

        static readonly IntPtr InvalidHandle = new IntPtr(-1);

        /// <summary>
        /// Writes the value's four bytes in machine byte order, which is little-endian on Windows.
        /// </summary>
        static void U32(byte[] b, int offset, uint value) { byte[] v = BitConverter.GetBytes(value); Buffer.BlockCopy(v, 0, b, offset, 4); }
        public static bool IsWinPE { get { return Environment.SystemDirectory.StartsWith(@"X:\", StringComparison.OrdinalIgnoreCase); } }

        internal static byte[] BuildCommand(bool cryptoErase)
        {
            byte[] r = new byte[HeaderSize + NvmeCommandSize];
            // Header fields: version 1, length 80, protocol type 3 (NVMe), the adapter-request
            // flag, command length 64, a 3600-second timeout, and command-specific value 1 for an
            // admin command.
            U32(r, 0, 1); U32(r, 4, HeaderSize); U32(r, 8, 3); U32(r, 12, 0x80000000);
            U32(r, 24, NvmeCommandSize); U32(r, 40, 3600); U32(r, 56, 1);
            // Opcode 0x84 is Sanitize; command dword 10 at byte 40 carries the action, 4 for
            // crypto erase or 2 for block erase.
            r[HeaderSize] = 0x84; U32(r, HeaderSize + 40, cryptoErase ? 4U : 2U);
            return r;
        }

        public static void Sanitize(int disk, bool cryptoErase)
        {
            // Bad input and a non-PE environment are rejected before any disk is opened.
            if (disk < 0) throw new ArgumentOutOfRangeException("disk");
            if (!IsWinPE) throw new InvalidOperationException("NVMe Sanitize requires the recovery environment.");
            IntPtr h = CreateFile(@"\\.\PhysicalDrive" + disk, GenericReadWrite, 3, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
            if (h == InvalidHandle) throw new SanitizeRejectedException("NVMe disk açılamadı; silme komutu gönderilmedi. WinError " + Marshal.GetLastWin32Error());
            try {
                byte[] buffer = BuildCommand(cryptoErase);
                int returned;
                if (!DeviceIoControl(h, IoctlStorageProtocolCommand, buffer, buffer.Length, buffer, buffer.Length, out returned, IntPtr.Zero))
                {
                    int code = Marshal.GetLastWin32Error();
                    // Errors 1, 5, 50 and 87 mean the driver refused the request outright; any
                    // other error leaves it unknown whether the disk accepted the command.
                    if (code == 1 || code == 5 || code == 50 || code == 87) throw new SanitizeRejectedException("NVMe Sanitize desteklenmiyor veya reddedildi. WinError " + code);
                    throw new Win32Exception(code, "NVMe komutunun kabulü doğrulanamadı. Disk araçlarından durumunu kontrol edin.");
                }
                // ReturnStatus and ErrorCode come back at header offsets 16 and 20. With a full
                // header, status 1 and error 0 succeed and status 2 or higher is a rejection.
                // Status 0, a short reply, or a nonzero error with status 1 is reported as
                // unverified.
                uint status = BitConverter.ToUInt32(buffer, 16), error = BitConverter.ToUInt32(buffer, 20);
                if (returned >= HeaderSize && status > 1) throw new SanitizeRejectedException("NVMe Sanitize reddedildi. Durum: " + status + ", hata: " + error);
                if (returned < HeaderSize || status != 1 || error != 0) throw new InvalidOperationException("NVMe Sanitize sonucu doğrulanamadı. Device status: " + status + ", error: " + error + ".");
            } finally { CloseHandle(h); }
        }
    }
}
