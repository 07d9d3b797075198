using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Deadeye.Interop;

namespace Deadeye.Controls;

/// A text box that records a key: click, press the key, done. Escape keeps what
/// is there, Backspace clears it. Bindings that take the layer record it as
/// "Layer+K", so the button can be renamed without touching any profile.
/// Listening pauses the keyboard hook, which would otherwise swallow the very
/// key being recorded.
public sealed class KeyRecorder : TextBox
{
    /// <summary>
    /// Two-way by default so a recorded chord writes straight back to the bound profile value; any
    /// change repaints.
    /// </summary>
    public static readonly DependencyProperty KeyTextProperty =
        DependencyProperty.Register(nameof(KeyText), typeof(string), typeof(KeyRecorder),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, _) => ((KeyRecorder)d).ShowKey()));

    public static readonly DependencyProperty LayerKeyProperty =
        DependencyProperty.Register(nameof(LayerKey), typeof(string), typeof(KeyRecorder),
            new PropertyMetadata("CapsLock", (d, _) => ((KeyRecorder)d).ShowKey()));

    public static readonly DependencyProperty TakesLayerProperty =
        DependencyProperty.Register(nameof(TakesLayer), typeof(bool), typeof(KeyRecorder),
            new PropertyMetadata(true));

    bool _listening, _layerHeld;
    /// <summary>
    /// Only one recorder listens at a time, and this is it, so hook reports reach the right box.
    /// </summary>
    static KeyRecorder? _active;
    static bool _hookLayer;

    /// True while any recorder waits for a key; helpers stop pressing for it.
    public static bool IsRecording { get; private set; }

    /// The object of record. Profiles decide how it is injected, not this.
    public string KeyText { get => (string)GetValue(KeyTextProperty); set => SetValue(KeyTextProperty, value); }
    public string LayerKey { get => (string)GetValue(LayerKeyProperty); set => SetValue(LayerKeyProperty, value); }
    public bool TakesLayer { get => (bool)GetValue(TakesLayerProperty); set => SetValue(TakesLayerProperty, value); }

    /// WH_KEYBOARD_LL cannot see the Switch Pro, so the hook learns about it from
    /// the controller itself while a recorder waits for a layer key.
    public static void LayerFromHook(bool held)
    {
        // Kept until the recorder stops listening, so a controller layer press can be followed by
        // a keyboard key.
        _hookLayer = held;
        if (_active is { _listening: true } r)
            r.Text = held ? Display("Layer+", r.LayerKey) + "…" : "Press a key…";
    }

    public KeyRecorder()
    {
        // Implicit styles are looked up by the element's own type, so without this the app's
        // TextBox style would not apply.
        SetResourceReference(StyleProperty, typeof(TextBox));
        IsReadOnly = true;
        IsReadOnlyCaretVisible = false;
        Cursor = System.Windows.Input.Cursors.Hand;
        FontFamily = (FontFamily?)TryFindResource("F.Mono") ?? FontFamily;
        FontSize = 11.5;
        Padding = new Thickness(6, 3, 6, 3);
        ToolTip = "Click, then press the key. Backspace clears it, Esc keeps it.";
        // Paint the key now. Written into the constructor it found the strings
        // not yet there and came up empty until the first keypress.
        Loaded += (_, _) => ShowKey();
    }

    /// How a key is written for the user: "Magic+F", "Layer+K" and so on.
    public static string Display(string keyText, string layerKey)
    {
        if (string.IsNullOrWhiteSpace(keyText)) return "";
        // An empty layer key shows as LAYER and CapsLock as CAPS; other parts go through
        // HotkeyChord.KeyName.
        string layer = layerKey == "" ? "LAYER"
            : layerKey.Equals("CapsLock", StringComparison.OrdinalIgnoreCase) ? "CAPS"
            : layerKey.ToUpperInvariant();
        // Empty parts are dropped, so Display("Layer+", "CapsLock") gives just "CAPS", which the
        // listening hint uses.
        return string.Join("+", keyText.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => p.Equals("Layer", StringComparison.OrdinalIgnoreCase) ? layer : HotkeyChord.KeyName(p)));
    }

    void ShowKey()
    {
        // While listening, the prompt stays on screen even if the bound values change.
        if (_listening) return;
        string shown = Display(KeyText ?? "", LayerKey ?? "");
        Text = shown.Length == 0 ? "none" : shown;
        Opacity = shown.Length == 0 ? .6 : 1;
    }

    void Listen(bool on)
    {
        // Layer state is reset on both start and stop, so a layer held in one session never
        // carries into the next.
        _listening = on; _layerHeld = false;
        IsRecording = on;
        _active = on ? this : null; _hookLayer = false;
        // PassLayer is set only while a recorder with TakesLayer false listens; every other state
        // clears it.
        bool wantsLayer = on && !TakesLayer;
        KeyboardHook.PassLayer = wantsLayer;
        KeyboardHook.Paused = on;
        if (on) { Text = "Press a key…"; Opacity = 1; }
        else ShowKey();
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e) { base.OnGotKeyboardFocus(e); Listen(true); }
    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e) { base.OnLostKeyboardFocus(e); Listen(false); }

    /// <summary>
    /// Parsing ignores case; a name that is not a WPF key falls back to CapsLock.
    /// </summary>
    Key LayerWpfKey => Enum.TryParse(LayerKey, true, out Key k) ? k : Key.CapsLock;

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (!_listening) { base.OnPreviewKeyDown(e); return; }
        // While listening, no key reaches the TextBox's own handling.
        e.Handled = true;

        // Alt combinations and F10 arrive as Key.System, with the real key in SystemKey.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;

        if (key == Key.Escape) { Done(); return; }
        if (key is Key.Back or Key.Delete) { KeyText = ""; Done(); return; }

        // The layer key itself is never recorded here; it arms the layer and waits. The empty
        // check stops CapsLock arming it when no layer key is set.
        if (TakesLayer && key == LayerWpfKey && !string.IsNullOrEmpty(LayerKey))
        {
            _layerHeld = true;
            Text = Display("Layer+", LayerKey) + "…";
            return;
        }

        string? chord = Compose(key, Keyboard.Modifiers, TakesLayer && (_layerHeld || _hookLayer));
        // Only a modifier is down so far; keep waiting.
        if (chord is null) return;

        // Validate before it reaches the registrar, which would refuse it.
        try { HotkeyChord.Parse(chord); }
        catch (FormatException) { Text = "That key can't be used"; return; }

        KeyText = chord;
        Done();
    }

    /// "Layer+E", "Magic+F", "Ctrl+Shift+G". Null while only modifiers are held.
    public static string? Compose(Key key, ModifierKeys mods, bool layerHeld)
    {
        // CapsLock is not in this list, so it can be recorded as a plain key.
        if (key is Key.None or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
                 or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin) return null;

        var parts = new System.Collections.Generic.List<string>();
        // Parts always come out as Layer, Ctrl, Shift, Alt, key, whatever order they were pressed
        // in; the Windows key is not recorded.
        if (layerHeld) parts.Add("Layer");
        if (mods.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (mods.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (mods.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        parts.Add(key.ToString());
        return string.Join("+", parts);
    }

    protected override void OnPreviewKeyUp(KeyEventArgs e)
    {
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Clears only the keyboard flag; the controller's flag is changed only through
        // LayerFromHook.
        if (_listening && TakesLayer && key == LayerWpfKey) _layerHeld = false;
        base.OnPreviewKeyUp(e);
    }

    void Done()
    {
        Listen(false);
        // Focus leaves the box so it does not go straight back to listening; losing focus calls
        // Listen(false) again, which does no harm.
        FocusManager.SetFocusedElement(FocusManager.GetFocusScope(this), null);
        Keyboard.ClearFocus();
    }
}
