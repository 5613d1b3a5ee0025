using System.Windows.Input;

namespace DormeVel.Services;

/// <summary>
/// A global shortcut: modifiers and one key. Its text is what the settings store and the key
/// pills split on '+': "Ctrl + Shift + F8" (modifiers in the order Ctrl, Alt, Shift, Win).
/// <see cref="Modifiers"/> has the values of RegisterHotKey's MOD_ flags, so it can be passed as is.
/// </summary>
public readonly record struct Hotkey(ModifierKeys Modifiers, Key Key)
{
    private static readonly (ModifierKeys Modifier, string Name)[] ModifierNames =
    [
        (ModifierKeys.Control, "Ctrl"),
        (ModifierKeys.Alt, "Alt"),
        (ModifierKeys.Shift, "Shift"),
        (ModifierKeys.Windows, "Win"),
    ];

    /// <summary>Whether the key is itself a modifier, so a chord is still being held down.</summary>
    public static bool IsModifier(Key key) => key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
        or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin;

    /// <summary>
    /// Whether the combination can be a shortcut: not a lone modifier, and a letter or digit only
    /// with Ctrl, Alt or Win held (bare, or with Shift alone, it is typing).
    /// </summary>
    public static bool IsAllowed(ModifierKeys modifiers, Key key) =>
        !IsModifier(key)
        && ((modifiers & ~ModifierKeys.Shift) != ModifierKeys.None
            || key is not ((>= Key.A and <= Key.Z) or (>= Key.D0 and <= Key.D9) or (>= Key.NumPad0 and <= Key.NumPad9)));

    /// <summary>Reads a shortcut's text back, as <see cref="ToString"/> writes it.</summary>
    public static bool TryParse(string? text, out Hotkey hotkey)
    {
        hotkey = default;
        var parts = (text ?? "").Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0) return false;

        var modifiers = ModifierKeys.None;
        foreach (var part in parts[..^1])
        {
            var match = Array.FindIndex(ModifierNames, m => string.Equals(m.Name, part, StringComparison.OrdinalIgnoreCase));
            if (match < 0) return false;
            modifiers |= ModifierNames[match].Modifier;
        }

        var last = parts[^1];
        // Digits are written bare ("Ctrl + 1") but are the D0-D9 keys.
        if (!(last.Length == 1 && char.IsAsciiDigit(last[0]) ? Enum.TryParse("D" + last, out Key key) : Enum.TryParse(last, true, out key))
            || !Enum.IsDefined(key) || !IsAllowed(modifiers, key))
        {
            return false;
        }

        hotkey = new Hotkey(modifiers, key);
        return true;
    }

    public override string ToString()
    {
        var modifiers = Modifiers;
        var names = ModifierNames.Where(m => modifiers.HasFlag(m.Modifier)).Select(m => m.Name);
        var key = Key is >= Key.D0 and <= Key.D9 ? (Key - Key.D0).ToString() : Key.ToString();
        return string.Join(" + ", names.Append(key));
    }
}
