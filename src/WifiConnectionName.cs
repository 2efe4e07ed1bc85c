using System.Runtime.InteropServices;
using System.Text;

namespace TalriRel.Windows;

/// <summary>The name of the Wi-Fi network an adapter is connected to, through the Windows WLAN API.</summary>
static class WifiConnectionName
{
    [DllImport("wlanapi.dll")]
    private static extern int WlanOpenHandle(uint clientVersion, nint reserved, out uint negotiatedVersion, out nint handle);
    [DllImport("wlanapi.dll")]
    private static extern int WlanCloseHandle(nint handle, nint reserved);
    [DllImport("wlanapi.dll")]
    private static extern int WlanQueryInterface(nint handle, in Guid adapter, int opcode, nint reserved,
        out int size, out nint data, nint valueType);
    [DllImport("wlanapi.dll")]
    private static extern void WlanFreeMemory(nint memory);

    /// <summary>The SSID, or null when the adapter is not connected or cannot be asked.</summary>
    public static string? Read(Guid adapterId)
    {
        if (!OperatingSystem.IsWindows() || WlanOpenHandle(2, 0, out _, out var handle) != 0) return null;
        try
        {
            // 7 asks for the current connection's attributes.
            if (WlanQueryInterface(handle, adapterId, 7, 0, out _, out var data, 0) != 0) return null;
            try
            {
                // The state (1 is connected) and mode come first, then a 256-character profile
                // name, then the SSID's length and its 32 bytes.
                if (Marshal.ReadInt32(data) != 1) return null;
                var ssid = new byte[Math.Clamp(Marshal.ReadInt32(data, 520), 0, 32)];
                Marshal.Copy(data + 524, ssid, 0, ssid.Length);
                return ssid.Length == 0 ? null : Encoding.UTF8.GetString(ssid);
            }
            finally { WlanFreeMemory(data); }
        }
        finally { WlanCloseHandle(handle, 0); }
    }
}
