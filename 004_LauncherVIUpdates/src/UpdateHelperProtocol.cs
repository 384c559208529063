/*
 * Seals an update request for handoff to a helper process with Windows DPAPI, and unseals and
 * checks it on the other side. Protect serializes the record to UTF-8 JSON, caps its size and
 * encrypts it. Unprotect checks the sealed size, decrypts, and passes the plain bytes to Read,
 * which rejects unknown, duplicate or missing fields and bad values before returning the record.
 * Both directions share Transform, which pins the managed buffer for the native call and frees the
 * native output after copying it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LauncherVI.Updates;

/// <summary>
/// ParentPid and ParentStartUtcTicks travel as strings; Read parses them and requires each to be
/// positive.
/// </summary>
internal sealed record UpdateHelperRequest(
    int Schema,
    string InstallDirectory,
    string InstalledVersion,
    string FeedUri,
    string ManifestBase64,
    string PackageFile,
    string ParentPid,
    string ParentStartUtcTicks)
{
}

internal static class UpdateHelperProtocol
{
    internal static byte[] Protect(UpdateHelperRequest request)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(request);
        // The plain JSON is capped at 400,000 bytes, while Unprotect accepts sealed input up to
        // 600,000, since encryption makes the data larger.
        if (bytes.Length > 400_000)
            throw new InvalidDataException("Update handoff is oversized.");
        return Transform(bytes, true);
    }

    internal static UpdateHelperRequest Unprotect(byte[] protectedBytes)
    {
        if (protectedBytes.Length is < 64 or > 600_000)
            throw new InvalidDataException("Update handoff file size is invalid.");
        return Read(Transform(protectedBytes, false));
    }

    /// <summary>
    /// Checks the unsealed handoff: exactly the eight fields, each in its accepted form.
    /// </summary>
    internal static UpdateHelperRequest Read(byte[] bytes)
    {
        using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 4 });
        JsonElement root = document.RootElement;
        var fields = new HashSet<string>(new[] { "Schema", "InstallDirectory", "InstalledVersion", "FeedUri", "ManifestBase64", "PackageFile", "ParentPid", "ParentStartUtcTicks" }, StringComparer.Ordinal);
        // Remove returns false both for a name outside the set and for a name already removed, so
        // one check rejects unknown and repeated fields alike.
        foreach (JsonProperty property in root.EnumerateObject())
            if (!fields.Remove(property.Name))
                throw new InvalidDataException("Unknown or duplicate updater handoff field.");
        if (fields.Count != 0)
            throw new InvalidDataException("Updater handoff is incomplete.");
        var request = JsonSerializer.Deserialize<UpdateHelperRequest>(bytes) ?? throw new InvalidDataException("Updater handoff is invalid.");
        // For example, "LauncherVI-1.2.3.zip", "LauncherVI-1.2.3.4.zip" and
        // "LauncherVI-1.2.3-rc.2.zip" match; \A and \z anchor the whole string, so a trailing
        // newline fails. A ParentPid of "0" fails the positive check.
        if (request.Schema != 1
            || !UpdateVersion.IsValid(request.InstalledVersion)
            || !Regex.IsMatch(request.PackageFile, @"\ALauncherVI-[0-9]+(?:\.[0-9]+){2}(?:\.[0-9]+|-(?:alpha|rc)(?:\.[0-9]{1,9})?)?\.zip\z")
            || !int.TryParse(request.ParentPid, out int parentPid) || parentPid <= 0
            || !long.TryParse(request.ParentStartUtcTicks, out long parentTicks) || parentTicks <= 0)
            throw new InvalidDataException("Updater handoff values are invalid.");
        return request;
    }

    private static byte[] Transform(byte[] input, bool protect)
    {
        // Pinning stops the collector from moving the array while native code reads it through the
        // raw address.
        GCHandle handle = GCHandle.Alloc(input, GCHandleType.Pinned);
        try
        {
            var blob = new DataBlob(input.Length, handle.AddrOfPinnedObject());
            // Flag 1 is CRYPTPROTECT_UI_FORBIDDEN, so neither call may show a prompt; only sealing
            // attaches a description.
            bool ok = protect
                ? CryptProtectData(ref blob, "Launcher VI update handoff", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out DataBlob output)
                : CryptUnprotectData(ref blob, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out output);
            // GetLastWin32Error returns the failure code here because both imports set
            // SetLastError=true.
            if (!ok) throw new CryptographicException(Marshal.GetLastWin32Error());
            try
            {
                var result = new byte[output.Length];
                Marshal.Copy(output.Data, result, 0, result.Length);
                return result;
            }
            finally { LocalFree(output.Data); }
        }
        finally { handle.Free(); }
    }

    [DllImport("crypt32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
    private static extern bool CryptProtectData(ref DataBlob input, string description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out DataBlob output);
    [DllImport("crypt32.dll", SetLastError=true)]
    private static extern bool CryptUnprotectData(ref DataBlob input, IntPtr description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out DataBlob output);
    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);

    /// <summary>
    /// Field order follows the native DATA_BLOB layout: byte count first, then the pointer.
    /// </summary>
    private readonly struct DataBlob(int length, IntPtr data)
    {
        public readonly int Length = length;
        public readonly IntPtr Data = data;
    }
}
