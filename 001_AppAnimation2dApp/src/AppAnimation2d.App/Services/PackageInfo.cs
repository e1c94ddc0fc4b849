using System;
using System.Runtime.InteropServices;

namespace AppAnimation2d.App.Services;

/// <summary>
/// Whether this process runs as an MSIX-packaged Windows app.
///
/// Probed through `GetCurrentPackageFullName` (kernel32): error 15700
/// (`APPMODEL_ERROR_NO_PACKAGE`) means the process is unpackaged — the portable build.
/// </summary>
public static class PackageInfo
{
    private const int NoPackage = 15700; // APPMODEL_ERROR_NO_PACKAGE

    [DllImport("kernel32.dll")]
    private static extern int GetCurrentPackageFullName(ref uint packageFullNameLength, IntPtr packageFullName);

    private static bool Detect()
    {
        // Older Windows versions and other platforms return false before the kernel32 call, so it
        // is never reached there.
        if (!OperatingSystem.IsWindowsVersionAtLeast(8)) return false;
        uint length = 0;
        // With a zero-length buffer only the error code matters; any result except NoPackage,
        // including a too-small-buffer error, counts as packaged.
        return GetCurrentPackageFullName(ref length, IntPtr.Zero) != NoPackage;
    }

    /// <summary>Cached at first use; the package state never changes for a running process.</summary>
    public static bool IsPackaged { get; } = Detect();
}
