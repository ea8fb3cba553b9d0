using System;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace RenroLor.Desktop.Services;

/// <summary>
/// A stable identifier for this computer, sent with invitation links.
/// </summary>
/// <remarks>
/// The id travels as a hash rather than the raw value.
/// </remarks>
internal static class MachineId
{
    private static string _cached;

    public static string Get()
    {
        if (_cached != null)
        {
            return _cached;
        }

        string raw = OperatingSystem.IsWindows() ? ReadWindows() : "";
        // A missing guid gives an empty id, never a hash of the bare prefix.
        string id = raw.Length == 0 ? "" : Hash(raw);
        // Empty results are cached too, so a failed read is never retried.
        _cached = id;
        return id;
    }

    /// <summary>
    /// SHA-256 of the machine guid, in the form the service compares: lowercase hex of
    /// sha256("renrolor-invite:" + guid).
    /// </summary>
    internal static string Hash(string guid)
    {
        const string Prefix = "renrolor-invite:";
        // Guids differing only in case or surrounding spaces hash the same.
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(Prefix + guid.Trim().ToLowerInvariant()));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    [SupportedOSPlatform("windows")]
    private static string ReadWindows()
    {
        try
        {
            // Registry64 makes a 32-bit process read the same key as a 64-bit one, so the id does
            // not change with process bitness.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string ?? "";
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.IO.IOException or System.Security.SecurityException)
        {
            return "";
        }
    }
}
