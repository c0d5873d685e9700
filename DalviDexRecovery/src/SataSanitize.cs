/*
 * Issues an ATA SANITIZE DEVICE command to one physical disk through ATA pass-through. Sanitize
 * opens the disk as \\.\PhysicalDriveN and fills an ATA_PASS_THROUGH_EX with the erase feature,
 * the sub-command's signature bytes and the command code. It sends the structure with no data
 * phase. The driver writes the resulting registers back into the same structure, and a set error
 * bit becomes an exception; the disk handle is closed in every case. IsWinPE reports whether
 * Windows runs from drive X:.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace DalviDexRecovery
{
    /// <summary>
    /// Performs the standard ATA Block Erase / Crypto Scramble Sanitize commands
    /// through Windows' physical-disk IOCTL.
    /// </summary>
    internal static class SataSanitize
    {
        /// <summary>
        /// Win32 values for GENERIC_READ | GENERIC_WRITE, OPEN_EXISTING and IOCTL_ATA_PASS_THROUGH.
        /// </summary>
        const uint GenericReadWrite = 0xC0000000, OpenExisting = 3, IoctlAtaPassThrough = 0x0004D02C;
        const ushort AtaFlagsDrdyRequired = 1, AtaFlags48BitCommand = 8;
        static readonly IntPtr InvalidHandle = new IntPtr(-1);

        /// <summary>
        /// Mirrors ATA_PASS_THROUGH_EX field by field. Its marshalled size goes into Length, so
        /// field order and widths must match, and the UIntPtr offset makes that size depend on
        /// process bitness. Both task files must be allocated as 8-byte arrays before marshalling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct AtaPassThroughEx
        {
            public ushort Length;
            public ushort AtaFlags;
            public byte PathId;
            public byte TargetId;
            public byte Lun;
            public byte ReservedAsUchar;
            public uint DataTransferLength;
            public uint TimeOutValue;
            public uint ReservedAsUlong;
            public UIntPtr DataBufferOffset;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] PreviousTaskFile;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] CurrentTaskFile;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DeviceIoControl(IntPtr handle, uint code, ref AtaPassThroughEx input, int inputLength,
                                           ref AtaPassThroughEx output, int outputLength, out int returned, IntPtr overlapped);

        public static bool IsWinPE
        {
            // True when the system directory is on X:, the drive Windows PE normally boots from.
            get { return Environment.SystemDirectory.StartsWith(@"X:\", StringComparison.OrdinalIgnoreCase); }
        }

        public static void Sanitize(int disk, bool cryptoErase)
        {
            // Share mode 3 allows other readers and writers; for example, disk 2 opens
            // \\.\PhysicalDrive2.
            IntPtr handle = CreateFile(@"\\.\PhysicalDrive" + disk, GenericReadWrite, 3, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
            if (handle == InvalidHandle) throw new Win32Exception(Marshal.GetLastWin32Error(), "The physical SATA SSD could not be opened.");
            try
            {
                // DataTransferLength and DataBufferOffset stay 0, so no data buffer accompanies
                // the command.
                var cmd = new AtaPassThroughEx();
                cmd.Length = (ushort)Marshal.SizeOf(typeof(AtaPassThroughEx));
                // SANITIZE DEVICE is a 48-bit command: PreviousTaskFile carries the high bytes.
                cmd.AtaFlags = AtaFlagsDrdyRequired | AtaFlags48BitCommand;
                cmd.TimeOutValue = 3600; // firmware BLOCK ERASE may take longer than 60 seconds
                cmd.PreviousTaskFile = new byte[8];
                cmd.CurrentTaskFile = new byte[8];
                cmd.CurrentTaskFile[0] = (byte)(cryptoErase ? 0x11 : 0x12); // feature: CRYPTO SCRAMBLE EXT or BLOCK ERASE EXT
                // The LBA field must carry the sub-command's signature key, low bytes in
                // CurrentTaskFile[2..4] and high bytes in PreviousTaskFile[2..4]: 43727970h
                // ("Cryp") or 426B4572h ("BkEr").
                byte[] key = cryptoErase ? new byte[] { 0x70, 0x79, 0x72, 0x43, 0, 0 } : new byte[] { 0x72, 0x45, 0x6B, 0x42, 0, 0 };
                // Copies three key bytes into each register set; for block erase,
                // CurrentTaskFile[2..4] becomes 72 45 6B and PreviousTaskFile[2..4] becomes 42 00
                // 00.
                for (int i = 0; i < 3; i++) { cmd.CurrentTaskFile[2 + i] = key[i]; cmd.PreviousTaskFile[2 + i] = key[3 + i]; }
                cmd.CurrentTaskFile[6] = 0xB4; // ATA SANITIZE DEVICE
                int returned;
                // The same structure is passed as input and output, so after the call its task
                // file holds the registers the device returned.
                if (!DeviceIoControl(handle, IoctlAtaPassThrough, ref cmd, Marshal.SizeOf(typeof(AtaPassThroughEx)),
                                     ref cmd, Marshal.SizeOf(typeof(AtaPassThroughEx)), out returned, IntPtr.Zero))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "The ATA Sanitize command was rejected by the SATA controller.");
                // Index 6 now holds the status register and index 0 the error register; status bit
                // 0 set, as in 0x51, means the drive aborted the command.
                byte status = cmd.CurrentTaskFile[6];
                byte error = cmd.CurrentTaskFile[0];
                if ((status & 0x01) != 0) throw new InvalidOperationException("The SSD rejected the ATA Sanitize command (durum 0x" + status.ToString("X2") + ", hata 0x" + error.ToString("X2") + ").");
            }
            finally { CloseHandle(handle); }
        }
    }
}
