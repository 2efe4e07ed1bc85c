using System.Runtime.InteropServices;

namespace TalriRel.Windows;

/// <summary>
/// Authenticode check of a downloaded installer through WinVerifyTrust.
/// </summary>
internal static class UpdateSignature
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private const int UiNone = 2, RevokeNone = 0, ChoiceFile = 1, StateVerify = 1, StateClose = 2, SaferFlag = 0x100;

    [StructLayout(LayoutKind.Sequential)]
    private struct FileInfo
    {
        public int Size;
        public nint Path;
        public nint Handle;
        public nint KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public int Size;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public int UiChoice;
        public int RevocationChecks;
        public int UnionChoice;
        public nint File;
        public int StateAction;
        public nint StateData;
        public nint UrlReference;
        public int ProvFlags;
        public int UiContext;
        public nint SignatureSettings;
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(nint window, ref Guid action, ref TrustData data);

    /// <summary>
    /// True only when WinVerifyTrust accepts the file's signature and chain; an unsigned, altered
    /// or untrusted file, a failed call and any other system than Windows all count as invalid.
    /// </summary>
    internal static bool Valid(string exePath)
    {
        if (!OperatingSystem.IsWindows()) return false;
        var path = Marshal.StringToHGlobalUni(exePath);
        var file = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());
        try
        {
            Marshal.StructureToPtr(new FileInfo { Size = Marshal.SizeOf<FileInfo>(), Path = path }, file, false);
            var data = new TrustData
            {
                Size = Marshal.SizeOf<TrustData>(),
                UiChoice = UiNone,
                RevocationChecks = RevokeNone,
                UnionChoice = ChoiceFile,
                File = file,
                StateAction = StateVerify,
                ProvFlags = SaferFlag
            };
            var action = GenericVerifyV2;
            // A window of -1 tells WinVerifyTrust there is no interactive user.
            var result = WinVerifyTrust(-1, ref action, ref data);
            // The verify step keeps state until a close call with the same data releases it.
            data.StateAction = StateClose;
            WinVerifyTrust(-1, ref action, ref data);
            return result == 0;
        }
        finally
        {
            Marshal.FreeHGlobal(file);
            Marshal.FreeHGlobal(path);
        }
    }
}
