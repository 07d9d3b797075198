/*
 * Checks hotkeys from parsing to action. Chord strings are parsed into layer, modifier flags and
 * key code. The static keyboard hook decides which presses to swallow and report. The keys page
 * runs bound controls and switches them all off and back.
 */
using Deadeye.Core;
using Deadeye.Interop;
using Deadeye.ViewModels;

namespace Deadeye.Tests;

public class KeysTests
{
    [Fact]
    public void A_chord_parses_with_the_layer_and_modifiers_and_refuses_what_cant_be_bound()
    {
        var chord = HotkeyChord.Parse("Layer+Ctrl+Shift+F5");
        // The tuple is in the order Layer, Ctrl, Shift, Alt, Vk, and it matches the order of the
        // KeyPress constructor used below.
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
        // The handler records each press it gets and claims only 0x74, so its return value is what
        // decides swallowing for reported keys.
        KeyboardHook.Pressed = p => { seen.Add(p); return p.Vk == 0x74; };
        try
        {
            Assert.True(KeyboardHook.OnKey(0x14, down: true));
            Assert.False(KeyboardHook.OnKey(0xA2, down: true));
            Assert.True(KeyboardHook.OnKey(0x74, down: true));
            // A repeated key-down and the key-up are still swallowed but never reach Pressed, so
            // seen records 0x74 only once. Both recorded presses carry the layer and Ctrl flags
            // from the two keys held earlier.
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
            // The hook's state is static, so the held keys are released here to keep later tests
            // from seeing them still down.
            KeyboardHook.OnKey(0x14, down: false);
            KeyboardHook.OnKey(0xA2, down: false);
        }
    }

    private static (KeysViewModel Keys, List<ControlRow> Controls) Keys(AppSettings settings)
    {
        var controls = new[] { "lure", "tornado", "tracers" }.Select(id => new ControlRow(id, id, on => on)).ToList();
        // Each control's toggle just accepts the state it is asked for, and the dispatcher runs
        // the action at once, so IsOn changes before Handle returns.
        return (new KeysViewModel(settings, controls, [], run => run()), controls);
    }

    [Fact]
    public void A_chord_bound_in_the_settings_runs_its_control()
    {
        var settings = new AppSettings { Keys = { ["tornado"] = "Layer+Ctrl+Shift+F5" } };
        var (keys, controls) = Keys(settings);

        Assert.True(keys.Handle(new KeyPress(0x74, true, true, true, false)));
        Assert.True(controls[1].IsOn);
        // The same key without the layer flag does not match a Layer chord, so it is not handled.
        Assert.False(keys.Handle(new KeyPress(0x74, false, true, true, false)));

        keys.Rows.Single(r => r.Id == "lure").Chord = "G";
        Assert.Equal("G", settings.Keys["lure"]);
        Assert.True(keys.Handle(new KeyPress('G', false, false, false, false)));
        Assert.True(controls[0].IsOn);
    }

    [Fact]
    public void All_off_then_Restore_gives_back_the_controls_that_were_on()
    {
        var (keys, controls) = Keys(new AppSettings());
        controls[0].IsOn = true;
        controls[2].IsOn = true;

        keys.AllOff();
        Assert.All(controls, c => Assert.False(c.IsOn));
        Assert.Equal("Restore", keys.AllOffLabel);

        keys.AllOff();
        // The second AllOff acts as Restore: it turns back on only the controls that were on
        // before, and the label changes back.
        Assert.Equal([true, false, true], controls.Select(c => c.IsOn));
        Assert.Equal("All off", keys.AllOffLabel);
    }
}
