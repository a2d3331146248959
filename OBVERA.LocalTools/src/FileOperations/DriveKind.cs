namespace OBVERA.LocalTools.FileOperations;

using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

/// <summary>
/// Determines whether a volume is backed by mechanical hard drives.
/// </summary>
public static class DriveKind
{
    // CTL_CODE(device, fn, METHOD_BUFFERED, FILE_ANY_ACCESS)
    private const uint IoctlStorageQueryProperty = 0x002D1400;
    /// <summary>
    /// Returns the physical disks a volume spans; a volume can span several, so each one is checked
    /// in turn.
    /// </summary>
    private const uint IoctlVolumeGetVolumeDiskExtents = 0x00560000;
    /// <summary>
    /// Property id for the seek-penalty descriptor; a drive that reports a seek penalty is treated
    /// as spinning.
    /// </summary>
    private const int StorageDeviceSeekPenaltyProperty = 7;

    /// <returns>
    /// True on a spinning disk, false on solid state, null when the drive
    /// does not say (network path, unreadable).
    /// </returns>
    public static bool? IsHardDrive(string path)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(path))
            return null;

        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            // UNC paths have no local volume to open, so network shares give null.
            if (string.IsNullOrEmpty(root) || root.StartsWith("\\\\", StringComparison.Ordinal))
                return null;

            // Opens the volume as "\\.\C:"; access 0 lets the query run without read rights on the
            // device.
            using var volume = Open("\\\\.\\" + root.TrimEnd('\\'));
            if (volume.IsInvalid)
                return null;

            // Many volumes answer the seek-penalty query directly; asking the physical disks is
            // only the fallback.
            var direct = SeekPenalty(volume);
            if (direct is not null)
                return direct;

            var disks = DiskNumbers(volume);
            if (disks.Count == 0)
                return null;

            // Stays null until some disk answers, so a volume whose disks all stay silent still
            // reports null.
            bool? mixed = null;
            foreach (var n in disks)
            {
                using var disk = Open($"\\\\.\\PhysicalDrive{n}");
                if (disk.IsInvalid)
                    continue;

                var penalty = SeekPenalty(disk);
                // One spinning member is enough to call the whole volume a hard drive, even when
                // the other members are solid state.
                if (penalty is true)
                    return true;

                // Keeps the first answer only; a later false never overwrites an earlier one.
                mixed ??= penalty;
            }

            return mixed;
        }
        catch
        {
            // Any failure while probing means "unknown" rather than an error passed to the caller.
            return null;
        }
    }

    private static SafeFileHandle Open(string device) =>
        CreateFile(device, 0,
                   FileShare.ReadWrite, IntPtr.Zero,
                   FileMode.Open, 0, IntPtr.Zero);

    private static bool? SeekPenalty(SafeFileHandle device)
    {
        var query = new StoragePropertyQuery
        {
            PropertyId = StorageDeviceSeekPenaltyProperty
        };

        // A failed ioctl yields null, so the caller can still fall back to the disk extents.
        if (!DeviceIoControl(device, IoctlStorageQueryProperty,
                             ref query,
                             Marshal.SizeOf<StoragePropertyQuery>(),
                             out SeekPenaltyDescriptor descriptor,
                             Marshal.SizeOf<SeekPenaltyDescriptor>(),
                             out _, IntPtr.Zero))
            return null;

        return descriptor.IncursSeekPenalty;
    }

    private static List<int> DiskNumbers(SafeFileHandle volume)
    {
        // 8-byte header followed by up to thirty-two 24-byte extents.
        const int Size = 8 + 32 * 24;
        var buffer = new byte[Size];

        // A volume with more than 32 extents does not fit this buffer; the call then fails and the
        // result is "unknown".
        if (!DeviceIoControl(volume, IoctlVolumeGetVolumeDiskExtents,
                             IntPtr.Zero, 0,
                             buffer, buffer.Length,
                             out var returned, IntPtr.Zero) ||
            returned < 8)
            return [];

        // The first int of the header holds the number of extents; each extent begins with its
        // disk number.
        var count = BitConverter.ToInt32(buffer, 0);
        var disks = new List<int>();

        // Also stops at the bytes actually returned. For example, 56 returned bytes hold two
        // extents (8 + 2 * 24).
        for (var i = 0; i < count && 8 + i * 24 + 4 <= returned; i++)
            disks.Add(BitConverter.ToInt32(buffer, 8 + i * 24));

        // A volume with several extents on one disk would list that disk more than once.
        return [.. disks.Distinct()];
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SeekPenaltyDescriptor
    {
        /// <summary>
        /// Layout must match the native descriptor: two uints, then a one-byte boolean.
        /// </summary>
        public uint Version;
        public uint Size;
        [MarshalAs(UnmanagedType.U1)]
        public bool IncursSeekPenalty;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct StoragePropertyQuery
    {
        public int PropertyId;
        public int QueryType;       // PropertyStandardQuery
        /// <summary>
        /// The native query ends in a one-byte array; the size passed counts padding as well.
        /// </summary>
        public byte AdditionalParameters;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(
        string name, uint access, FileShare share, IntPtr security,
        FileMode mode, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(
        SafeFileHandle device, uint code,
        ref StoragePropertyQuery inBuffer, int inSize,
        out SeekPenaltyDescriptor outBuffer, int outSize,
        out int returned, IntPtr overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(
        SafeFileHandle device, uint code,
        IntPtr inBuffer, int inSize,
        byte[] outBuffer, int outSize,
        out int returned, IntPtr overlapped);
}
