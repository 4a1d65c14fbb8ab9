/*
 * Stores string secrets in the Windows Credential Manager through advapi32 calls, addressing each
 * one by the prefix plus the key. Get reads the credential and decodes its blob as UTF-16, Set
 * encodes the value into unmanaged memory and writes it, and Remove deletes it. Instances only see
 * each other's entries when they share a prefix.
 */
using System.Runtime.InteropServices;
using PelvaLia.Core.Platform;

namespace PelvaLia.Media.Secrets;

/// <summary>
/// A <see cref="ISecretStore"/> backed by the per-user Windows Credential Manager.
///
/// Each secret is a generic credential whose target name is the prefix followed by the key; the value is stored
/// as UTF-16 text.
/// </summary>
public sealed class CredentialManagerSecretStore(string prefix = "PelvaLia/") : ISecretStore
{
    private const uint CredTypeGeneric = 1;
    private const uint PersistLocalMachine = 2;
    private const int ErrorNotFound = 1168;

    public string? Get(string key)
    {
        // Any read failure yields null, not only a missing entry; on success the OS owns the block
        // behind the pointer until CredFree returns it.
        if (!CredReadW(prefix + key, CredTypeGeneric, 0, out nint pointer))
            return null; // ERROR_NOT_FOUND is the normal answer, not a failure.

        try
        {
            var credential = Marshal.PtrToStructure<Credential>(pointer);
            // An empty stored value reads back as "", which callers can tell apart from null for
            // an absent key.
            if (credential.CredentialBlobSize == 0 || credential.CredentialBlob == IntPtr.Zero)
                return "";
            // The size is in bytes and UTF-16 uses two per character, so a six-byte blob decodes
            // to three characters.
            var bytes = new byte[credential.CredentialBlobSize];
            Marshal.Copy(credential.CredentialBlob, bytes, 0, bytes.Length);
            return System.Text.Encoding.Unicode.GetString(bytes);
        }
        finally
        {
            CredFree(pointer);
        }
    }

    public void Set(string key, string value)
    {
        var bytes = System.Text.Encoding.Unicode.GetBytes(value);
        // The OS copies the blob but never frees our allocation, so it is freed in the `finally`.
        nint blob = Marshal.AllocHGlobal(Math.Max(1, bytes.Length));
        try
        {
            // An empty value copies nothing and records a size of 0, while the allocation above
            // stays at least one byte.
            Marshal.Copy(bytes, 0, blob, bytes.Length);

            var credential = new Credential
            {
                Type = CredTypeGeneric,
                TargetName = prefix + key,
                UserName = Environment.UserName,
                CredentialBlobSize = (uint)bytes.Length,
                CredentialBlob = blob,
                Persist = PersistLocalMachine,
            };

            // Reading the error afterwards works only because the import sets SetLastError.
            if (!CredWriteW(ref credential, 0))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }
        finally
        {
            Marshal.FreeHGlobal(blob);
        }
    }

    public void Remove(string key)
    {
        if (CredDeleteW(prefix + key, CredTypeGeneric, 0))
            return;
        // A key that was already absent counts as removed, so calling Remove twice does not throw.
        int error = Marshal.GetLastWin32Error();
        if (error != ErrorNotFound)
            throw new System.ComponentModel.Win32Exception(error);
    }

    /// <summary>
    /// Field order and widths follow the native CREDENTIALW layout, so reordering them breaks
    /// marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public long LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredWriteW(ref Credential credential, uint flags);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredReadW(string target, uint type, uint flags, out nint credential);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredDeleteW(string target, uint type, uint flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(nint buffer);
}
