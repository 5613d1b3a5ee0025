using System.Windows.Controls;
using System.Windows.Input;
using DormeVel.Services;

namespace DormeVel.Views;

/// <summary>
/// Click into, press the combination, and it is yours: the box reports the key
/// itself rather than making the user remember which modifier names the parser
/// expects. Escape clears back to no shortcut.
/// </summary>
public sealed class HotkeyBox : TextBox
{
    public HotkeyBox()
    {
        IsReadOnly = true;
        IsReadOnlyCaretVisible = false;
        Cursor = Cursors.Hand;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Modifiers held while another key lands arrive as SystemKey (Alt, F10).
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Every key is swallowed by default; only the bare Tab/Enter branch gives it back.
        e.Handled = true;

        // Escape or Delete clear only when pressed bare; with a modifier held they fall through
        // and can be recorded.
        if ((key == Key.Escape || key == Key.Delete) && Keyboard.Modifiers == ModifierKeys.None)
        {
            Text = "";
            return;
        }
        // Tab and Enter move focus rather than yielding to the box, bare: the
        // escape hatch has to survive a keyboard that only offers navigation
        // keys. Holding a modifier makes the key yours to bind after all.
        if ((key == Key.Tab || key == Key.Enter) && Keyboard.Modifiers == ModifierKeys.None)
        {
            // Unhandling the key lets normal focus navigation take it, so the user is never
            // trapped in the box.
            e.Handled = false;
            return;
        }
        // A lone modifier is mid-chord, not a finished one.
        if (Hotkey.IsModifier(key)) return;

        // Combinations that fail this check leave the current text unchanged.
        if (Hotkey.IsAllowed(Keyboard.Modifiers, key))
        {
            Text = new Hotkey(Keyboard.Modifiers, key).ToString();
        }
        // A bare letter is rejected outright rather than typed in: the box is
        // read-only, so swallowing it matches what a text-shortcut recorder does.
    }
}
