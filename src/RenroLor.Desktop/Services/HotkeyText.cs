/*
 * Turns hotkey text such as "Ctrl+Shift+F8" into a Windows modifier mask and a virtual-key code.
 * Parts may come in any order; modifiers are OR-ed together, and exactly one main key is allowed.
 */
namespace RenroLor.Desktop.Services;

/// <summary>Parses hotkey text like "Ctrl+Shift+F8" into its parts.</summary>
internal static class HotkeyText
{
    /// <summary>
    /// The outputs are only meaningful when this returns true, because a failure can leave
    /// modifiers partly set.
    /// </summary>
    public static bool TryParse(string? text, out uint modifiers, out uint key)
    {
        modifiers = 0;
        key = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        // Empty parts are dropped, so "Ctrl++F8" reads as Ctrl+F8. A repeated modifier sets the
        // same bit again and does no harm.
        foreach (var part in text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (part.ToUpperInvariant())
            {
                case "CTRL" or "CONTROL":
                    modifiers |= 0x0002;
                    break;
                case "ALT":
                    modifiers |= 0x0001;
                    break;
                case "SHIFT":
                    modifiers |= 0x0004;
                    break;
                case "WIN" or "WINDOWS":
                    modifiers |= 0x0008;
                    break;
                default:
                    if (key != 0)
                    {
                        return false; // two main keys
                    }
                    key = NameToVirtualKey(part.ToUpperInvariant());
                    if (key == 0)
                    {
                        return false;
                    }
                    break;
            }
        }
        // For example, "A" alone gives key 0x41 with no modifiers, which falls inside 0x30–0x5A
        // and is rejected. "F8" alone gives 0x77, which lies outside that range and passes.
        return key != 0 && (modifiers != 0 || key is < 0x30 or > 0x5A); // a bare letter or digit would steal typing
    }

    private static uint NameToVirtualKey(string name)
    {
        if (name.Length == 1 && char.IsAsciiLetterOrDigit(name[0]))
        {
            return name[0]; // VK_0–9 and VK_A–Z are their uppercase letters
        }
        // For example, "F8" gives 0x70 + 8 - 1 = 0x77. "F" alone fails the number parse and falls
        // through to the table, which returns 0.
        if (name.StartsWith('F') && int.TryParse(name[1..], out var n) && n is >= 1 and <= 24)
        {
            return (uint)(0x70 + n - 1);
        }
        return name switch
        {
            "HOME" => 0x24,
            "END" => 0x23,
            "INS" or "INSERT" => 0x2D,
            "PGUP" or "PAGEUP" => 0x21,
            "PGDN" or "PAGEDOWN" => 0x22,
            "PAUSE" => 0x13,
            "SCROLLLOCK" => 0x91,
            _ => 0,
        };
    }
}
