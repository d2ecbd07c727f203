/*
 * Maps keyboard scan codes to key codes and gives each code a display name. The static constructor
 * fills both tables once. Each name comes from GetKeyNameText for that scan, with a fixed fallback
 * when the call returns nothing. Code returns -1 for a scan it doesn't map, and Name shows code 0
 * as Unbound and unnamed codes as "Scan" plus the number.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

internal static class PhysicalKeys
{
    static readonly Dictionary<int, int> scans = new Dictionary<int, int>();
    static readonly Dictionary<int, string> names = new Dictionary<int, string>();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetKeyNameText(int lParam, StringBuilder text, int count);

    static void Add(int scan, int code, string fallback)
    {
        scans.Add(scan, code);
        var buffer = new StringBuilder(64);
        // Dictionary.Add throws on a repeated scan or code, so each may appear only once. Shifting
        // the scan by 16 puts its 0x100 extended flag in bit 24, where GetKeyNameText reads it.
        names.Add(code, GetKeyNameText(scan << 16, buffer, buffer.Capacity) > 0 ? buffer.ToString() : fallback);
    }

    static void Letters(int start, string letters)
    {
        // Example: Q at scan 0x10 gets code 4 + 16 = 20 and the fallback name Q.
        foreach (char letter in letters) Add(start++, 4 + letter - 'A', letter.ToString());
    }

    static PhysicalKeys()
    {
        Letters(0x10, "QWERTYUIOP"); Letters(0x1e, "ASDFGHJKL"); Letters(0x2c, "ZXCVBNM");
        // Scans 0x02 to 0x0b get codes 30 to 39, while fallback names run 1 to 9 and then 0.
        for (int digit = 0; digit < 10; digit++) Add(0x02 + digit, 30 + digit, ((digit + 1) % 10).ToString());
        int[,] specials = {
            {0x0c,0x2d},{0x0d,0x2e},{0x0f,0x2b},{0x1a,0x2f},{0x1b,0x30},{0x1c,0x28},{0x1d,0xe0},
            {0x27,0x33},{0x28,0x34},{0x29,0x35},{0x2a,0xe1},{0x2b,0x31},
            {0x33,0x36},{0x34,0x37},{0x35,0x38},{0x36,0xe5},{0x37,0x55},{0x39,0x2c},
            {0x47,0x5f},{0x48,0x60},{0x49,0x61},{0x4a,0x56},{0x4b,0x5c},{0x4c,0x5d},{0x4d,0x5e},
            {0x4e,0x57},{0x4f,0x59},{0x50,0x5a},{0x51,0x5b},{0x52,0x62},{0x53,0x63},{0x56,0x64},
            {0x11c,0x58},{0x11d,0xe4},{0x135,0x54},{0x147,0x4a},{0x148,0x52},{0x149,0x4b},
            {0x14b,0x50},{0x14d,0x4f},{0x14f,0x4d},{0x150,0x51},{0x151,0x4e},{0x152,0x49}
        };
        for (int i = 0; i < specials.GetLength(0); i++) Add(specials[i, 0], specials[i, 1], "Key " + specials[i, 1]);
        // F1 to F10 have consecutive scans and codes. The F11 Add runs once, after the loop.
        for (int f = 0; f < 10; f++) Add(0x3b + f, 0x3a + f, "F" + (f + 1)); Add(0x57, 0x44, "F11");
        // These overwrite the names Add stored for the shift and ctrl codes in the table above.
        names[225] = "Left Shift"; names[229] = "Right Shift"; names[224] = "Left Ctrl"; names[228] = "Right Ctrl";
    }
    public static int Code(int scan) { int code; return scans.TryGetValue(scan, out code) ? code : -1; }
    public static string Name(int key) { return key == 0 ? "Unbound" : (names.TryGetValue(key, out var n) ? n : "Scan " + key); }
}
