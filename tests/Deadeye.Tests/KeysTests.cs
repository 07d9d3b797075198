using Deadeye.Interop;

namespace Deadeye.Tests;

public class KeysTests
{
    [Fact]
    public void A_chord_parses_with_the_layer_and_modifiers_and_refuses_what_cant_be_bound()
    {
        var chord = HotkeyChord.Parse("Layer+Ctrl+Shift+F5");
        Assert.Equal((true, true, true, false, 0x74), (chord.Layer, chord.Ctrl, chord.Shift, chord.Alt, chord.Vk));
        Assert.Equal(0x39, HotkeyChord.Parse("D9").Vk);

        Assert.Throws<FormatException>(() => HotkeyChord.Parse(""));
        Assert.Throws<FormatException>(() => HotkeyChord.Parse("Ctrl+Shift"));
        Assert.Throws<FormatException>(() => HotkeyChord.Parse("Layer+Bogus"));
        Assert.Throws<FormatException>(() => HotkeyChord.Parse("Magic+F"));
    }

    [Fact]
    public void The_hook_swallows_the_layer_key_and_bound_presses_and_passes_the_rest()
    {
        var seen = new List<KeyPress>();
        KeyboardHook.Pressed = p => { seen.Add(p); return p.Vk == 0x74; };
        try
        {
            Assert.True(KeyboardHook.OnKey(0x14, down: true));
            Assert.False(KeyboardHook.OnKey(0xA2, down: true));
            Assert.True(KeyboardHook.OnKey(0x74, down: true));
            Assert.True(KeyboardHook.OnKey(0x74, down: false));
            Assert.False(KeyboardHook.OnKey(0x41, down: true));
            Assert.Equal([new KeyPress(0x74, true, true, false, false), new KeyPress(0x41, true, true, false, false)], seen);

            KeyboardHook.Paused = true;
            Assert.False(KeyboardHook.OnKey(0x74, down: true));
        }
        finally
        {
            KeyboardHook.Paused = false;
            KeyboardHook.Pressed = null;
            KeyboardHook.OnKey(0x14, down: false);
            KeyboardHook.OnKey(0xA2, down: false);
        }
    }
}
