using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace BriteNo.Core.Io;

/// <summary>
/// Sparse output files: ranges that are never written stay unallocated holes, so a
/// position-preserving slice of a large $MFT costs only the records it keeps.
/// </summary>
public static class SparseFile
{
    private const uint FsctlSetSparse = 0x000900C4;
    private const uint InvalidFileSize = 0xFFFF_FFFF;

    /// <summary>
    /// Creates (or truncates) <paramref name="path"/> for reading and writing. On Windows the file is
    /// marked sparse; elsewhere the file system leaves unwritten ranges as holes by itself.
    /// </summary>
    public static FileStream OpenNewSparse(string path)
    {
        var stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        if (OperatingSystem.IsWindows()
            && !DeviceIoControl(stream.SafeFileHandle, FsctlSetSparse, IntPtr.Zero, 0, IntPtr.Zero, 0, out _, IntPtr.Zero))
        {
            int error = Marshal.GetLastPInvokeError();
            stream.Dispose();
            throw new IOException($"Could not mark '{path}' sparse.", new Win32Exception(error));
        }
        return stream;
    }

    /// <summary>The disk bytes the file really occupies, which for a sparse file is below its length.</summary>
    public static long GetAllocatedSize(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            uint low = GetCompressedFileSizeW(path, out uint high);
            int error = Marshal.GetLastPInvokeError();
            // INVALID_FILE_SIZE is also a valid low word, so only a set error code means failure.
            if (low == InvalidFileSize && error != 0)
                throw new IOException($"Could not read the allocated size of '{path}'.", new Win32Exception(error));
            return ((long)high << 32) | low;
        }

        if (Mono.Unix.Native.Syscall.stat(path, out Mono.Unix.Native.Stat st) != 0)
            throw new IOException($"Could not read the allocated size of '{path}': {Mono.Unix.Native.Stdlib.GetLastError()}.");
        return st.st_blocks * 512;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeviceIoControl(
        SafeFileHandle device, uint ioControlCode, IntPtr inBuffer, uint inBufferSize,
        IntPtr outBuffer, uint outBufferSize, out uint bytesReturned, IntPtr overlapped);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetCompressedFileSizeW(string fileName, out uint fileSizeHigh);
}
