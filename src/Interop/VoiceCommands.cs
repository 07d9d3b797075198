using System.Globalization;
using System.Linq;
using System.Speech.Recognition;
using Deadeye.Core;

namespace Deadeye.Interop;

/// <summary>
/// Speech commands via the speech recognizer shipped with Windows, nothing downloaded. The
/// commands are fixed phrases ("turn on trophy window", "brown bear", ...): the recognizer
/// takes only the phrase heard best out of the whole repertoire, so a garbled phrase is
/// rejected rather than misread. Listening is not always-on: it runs for a few seconds when
/// asked to.
/// </summary>
public static class VoiceCommands
{
    /// <summary>
    /// Initial-silence timeout: with no speech within this time, recognition ends with no result.
    /// Also the first part of the microphone's overall deadline.
    /// </summary>
    public static readonly TimeSpan WaitForSpeech = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Pause after speech that ends a phrase. The same value is used whether or not the words so
    /// far could still grow into a longer phrase.
    /// </summary>
    public static readonly TimeSpan EndPause = TimeSpan.FromMilliseconds(900);

    static readonly string[] Counts = ["a", "an", "one", "two", "three", "four", "five", "six"];
    static readonly string[] TimeWords = ["noon", "midday", "midnight", "night", "dawn", "sunrise", "morning", "afternoon", "dusk", "sunset", "evening"];

    /// <summary>
    /// The Windows recognizer for English, or null when there is none installed (a N/KN
    /// edition without the speech pack, say) — <see cref="Unavailable"/> says why.
    /// </summary>
    static RecognizerInfo? Recognizer() =>
        SpeechRecognitionEngine.InstalledRecognizers()
            .OrderByDescending(r => r.Culture.Name == "en-US")
            .FirstOrDefault(r => r.Culture.TwoLetterISOLanguageName == "en");

    public static string? Unavailable
    {
        get
        {
            try
            {
                // Null means a recognizer is present and voice can be used.
                return Recognizer() is null ? "Windows has no English speech recognizer installed (Settings > Time & language > Speech)" : null;
            }
            catch (Exception ex)
            {
                // Failures while listing recognizers are logged and turned into a user-facing
                // reason, never rethrown.
                Log.Warn($"Voice: {ex.GetType().Name}: {ex.Message}");
                return "Windows speech recognition isn't available here";
            }
        }
    }

    /// <summary>The grammar: commands and controls alone, and the names of the animals
    /// given, so ordinary chatter isn't "heard" as a command.</summary>
    internal static Grammar Commands(IEnumerable<string> species,
        IEnumerable<string> controls, CultureInfo culture)
    {
        // Lowercases and turns every non-letter, non-digit into a space, so "Red-Deer!" becomes
        // "red deer". Only the ends are trimmed, so inner runs of spaces stay.
        static string Norm(string s) => new string(s.ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : ' ').ToArray()).Trim();
        // Each species name whole plus each of its words, keeping only entries over two
        // characters. "Red Deer" yields "red deer", "red" and "deer".
        string[] speciesNames = species.Select(Norm).Concat(species.SelectMany(s => Norm(s).Split(' ', StringSplitOptions.RemoveEmptyEntries)))
            .Where(s => s.Length > 2).Distinct().ToArray();
        string[] controlNames = controls.Select(Norm).Where(s => s.Length > 1).Distinct().ToArray();
        // With no usable names, each set falls back to one fixed word, so every phrase keeps at
        // least one alternative.
        string[] speciesSet = speciesNames.Length > 0 ? speciesNames : ["deer"];
        string[] controlSet = controlNames.Length > 0 ? controlNames : ["radar"];

        // Every builder carries the recognizer's culture.
        GrammarBuilder Phrase(params object[] parts)
        {
            GrammarBuilder g = new() { Culture = culture };
            foreach (var part in parts)
            {
                // Parts of any other type are skipped without error.
                switch (part)
                {
                    case string s: g.Append(s); break;
                    case string[] set: g.Append(new Choices(set)); break;
                    case GrammarBuilder b: g.Append(b); break;
                }
            }
            return g;
        }
        // Zero or one occurrence of any of the words.
        GrammarBuilder Optional(string[] words) =>
            new(new Choices(words), 0, 1) { Culture = culture };

        GrammarBuilder[] parts =
        [
            Phrase(new[] { "bring", "bring me", "call", "summon" }, Optional(Counts), speciesSet),
            Phrase(new[] { "take me to", "go to", "teleport me to", "find" }, Optional(["the", "a"]), Optional(["nearest", "closest"]), speciesSet),
            Phrase(new[] { "hunt", "kill", "shoot" }, Optional(["a", "an", "the"]), speciesSet, Optional(["for me"])),
            Phrase("track", Optional(["the", "a"]), Optional(["nearest"]), speciesSet),
            Phrase(new[] { "show only", "show me only", "only show", "show" }, speciesSet),
            Phrase(new[] { "turn on", "switch on", "enable", "turn off", "switch off", "disable" }, Optional(["the", "my"]), controlSet),
            Phrase(controlSet, new[] { "on", "off" }),
            // A time period in its own words — "make it night", "night", "set the time to dawn".
            Phrase(Optional(["make it", "set the time to", "time"]), TimeWords),
            Phrase((object)new[] { "everything off", "go back", "back", "hunt", "show everything" }),
        ];
        // The whole utterance must be exactly one of the phrases above.
        GrammarBuilder root = new(new Choices(parts)) { Culture = culture };
        // Priority 1 beats the dictation grammar's 0 when both match.
        return new Grammar(root) { Name = "deadeye", Weight = 1, Priority = 1 };
    }

    static SpeechRecognitionEngine Engine(IEnumerable<string> species, IEnumerable<string> controls)
    {
        // Throws where Unavailable would return a message, so callers should check that first.
        var recognizer = Recognizer() ?? throw new InvalidOperationException("no English speech recognizer");
        var engine = new SpeechRecognitionEngine(recognizer);
        engine.LoadGrammar(Commands(species, controls, recognizer.Culture));
        // The fallback when speech isn't one of the commands: free speech still transcribes
        // (weakly weighted, so a real command phrase beats it).
        engine.LoadGrammar(new DictationGrammar { Name = "dictation", Weight = 0.3f, Priority = 0 });
        // Applied to every session, both from the microphone and from WAV files.
        engine.InitialSilenceTimeout = WaitForSpeech;
        engine.EndSilenceTimeout = EndPause;
        engine.EndSilenceTimeoutAmbiguous = EndPause;
        return engine;
    }

    /// <summary>
    /// Listen for one phrase from the default microphone, for a few seconds. Null when
    /// nothing was heard, or nothing in the grammar matched (silence).
    /// </summary>
    public static Task<string?> ListenOnceAsync(IReadOnlyList<string> species, IReadOnlyList<string> controls) =>
        Task.Run(() =>
        {
            using var engine = Engine(species, controls);
            engine.SetInputToDefaultAudioDevice();
            // Gives up after 13 s in all: 5 s to start speaking plus 8 s more. Dictation text can
            // also come back here, not only command phrases.
            return Clean(engine.Recognize(WaitForSpeech + TimeSpan.FromSeconds(8)));
        });

    /// <summary>
    /// The same recognition over a recorded WAV file: deterministic and
    /// microphone-independent.
    /// </summary>
    public static string? RecognizeWave(string path, IReadOnlyList<string> species, IReadOnlyList<string> controls)
    {
        using var engine = Engine(species, controls);
        engine.SetInputToWaveFile(path);
        return Clean(engine.Recognize());
    }

    /// <summary>
    /// "Brown bear." becomes "brown bear". Empty or whitespace-only text becomes null.
    /// </summary>
    static string? Clean(RecognitionResult? result) =>
        string.IsNullOrWhiteSpace(result?.Text) ? null
        : result.Text.Trim().TrimEnd('.', '!', '?').ToLower(CultureInfo.InvariantCulture);
}
