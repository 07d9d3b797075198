using System.Speech.Synthesis;
using Deadeye.Core;

namespace Deadeye.Interop;

/// <summary>Says things aloud through the Windows synthesizer.
///
/// Failure here has to be quiet and remembered once. A PC with no audio device must not fail on every
/// call, and the player must still be able to find out why nothing is being said.</summary>
public sealed class SpeechOut : IDisposable
{
    private SpeechSynthesizer? _synth;
    private bool _failed;

    /// <summary>Set once the synthesizer cannot be used, so a settings row can say so rather than
    /// the mod going silently dead and the player assuming it was never on.</summary>
    public string? Unavailable { get; private set; }

    /// <summary>Interrupts whatever was being said, so only the latest text is read out.</summary>
    public void Say(string text)
    {
        // After one failure every call returns at once, so a missing device costs a single
        // exception and a single log line.
        if (_failed || string.IsNullOrWhiteSpace(text)) return;
        try
        {
            if (_synth is null)
            {
                // The synthesizer is made on the first non-empty text, so a session that never
                // speaks never opens the audio device.
                _synth = new SpeechSynthesizer { Rate = 1, Volume = 100 };
                _synth.SetOutputToDefaultAudioDevice();
            }
            _synth.SpeakAsyncCancelAll();
            _synth.SpeakAsync(text);
        }
        catch (Exception ex) when (ex is InvalidOperationException or PlatformNotSupportedException or ArgumentException
                                       or UnauthorizedAccessException)
        {
            _failed = true;
            Unavailable = "Windows has no voice to speak with";
            Log.Warn("Speech: " + ex.Message);
        }
    }

    public void Dispose()
    {
        try
        {
            _synth?.SpeakAsyncCancelAll();
            _synth?.Dispose();
        }
        catch (Exception)
        {
            // teardown noise, nothing the player can act on
        }
        // With the field cleared, a later Say would build a fresh synthesizer.
        _synth = null;
    }
}
