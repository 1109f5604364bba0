/*
 * Keeps one secret per target name in Windows Credential Manager as a generic credential, through
 * the advapi32 credential functions. The secret is stored as UTF-16 bytes. Read turns those bytes
 * back into a string and always frees the native record. Save overwrites the unmanaged copy with
 * zeros before freeing it.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace TalkPanelDesk;

/// <summary>Where the sign-in is remembered: Windows Credential Manager.</summary>
public static class CredentialStore
{
    /// <summary>
    /// Constant values passed to the native calls: the generic credential type, and persistence for
    /// the local machine.
    /// </summary>
    const int CRED_TYPE_GENERIC = 1, CRED_PERSIST_LOCAL_MACHINE = 2;

    /// <summary>
    /// Field order and the Unicode character set must match the native record, because it is both
    /// read with PtrToStructure and passed by reference to CredWrite.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct CREDENTIAL
    {
        public int Flags, Type;
        public string TargetName, Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist, AttributeCount;
        public IntPtr Attributes;
        public string TargetAlias, UserName;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredRead(string target, int type, int flags, out IntPtr credential);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredWrite(ref CREDENTIAL credential, int flags);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredDelete(string target, int type, int flags);
    [DllImport("advapi32.dll")] static extern void CredFree(IntPtr buffer);

    public static string? Read(string target)
    {
        // A failed read returns null, which callers treat as nothing remembered for that target.
        if (!CredRead(target, CRED_TYPE_GENERIC, 0, out var p)) return null;
        try
        {
            var c = Marshal.PtrToStructure<CREDENTIAL>(p);
            // A stored but empty secret gives "" rather than null, so an empty secret can be told
            // apart from a missing one.
            if (c.CredentialBlob == IntPtr.Zero || c.CredentialBlobSize == 0) return "";
            // The blob size is in bytes and each UTF-16 character is two bytes: a secret saved as
            // 6 bytes is read back as 3 characters.
            return Marshal.PtrToStringUni(c.CredentialBlob, c.CredentialBlobSize / 2);
        }
        finally { CredFree(p); }
    }

    public static void Save(string target, string userName, string secret)
    {
        var bytes = System.Text.Encoding.Unicode.GetBytes(secret);
        // At least one byte is allocated, so an empty secret still gets a real buffer.
        var b = Marshal.AllocHGlobal(Math.Max(bytes.Length, 1));
        try
        {
            Marshal.Copy(bytes, 0, b, bytes.Length);
            var c = new CREDENTIAL
            {
                Type = CRED_TYPE_GENERIC,
                TargetName = target,
                UserName = userName,
                Comment = "Saved by TalkPanel Desk",
                CredentialBlob = b,
                CredentialBlobSize = bytes.Length,
                Persist = CRED_PERSIST_LOCAL_MACHINE,
            };
            // The Win32 error is raised as an exception; the finally block below still clears and
            // frees the buffer.
            if (!CredWrite(ref c, 0))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally
        {
            // Both the unmanaged buffer and the managed byte array are overwritten with zeros
            // before the buffer is freed.
            Marshal.Copy(new byte[bytes.Length], 0, b, bytes.Length);
            Array.Clear(bytes, 0, bytes.Length);
            Marshal.FreeHGlobal(b);
        }
    }

    /// <summary>
    /// Returns CredDelete's result, which is false when the call fails, for example when nothing is
    /// stored under that target.
    /// </summary>
    public static bool Delete(string target) => CredDelete(target, CRED_TYPE_GENERIC, 0);
}
