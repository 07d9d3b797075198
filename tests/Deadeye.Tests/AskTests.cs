/*
 * These tests cover how AskSteps.Parse turns typed text into steps, matched against a list of
 * control ids and species names. They also check that AskViewModel carries out each step through
 * its callbacks and reports, through Notify, any part of the text it could not understand.
 */
using Deadeye.ViewModels;

namespace Deadeye.Tests;

public class AskTests
{
    [Fact]
    public void Requests_become_steps_and_what_is_not_understood_stays_so()
    {
        (string, string)[] controls = [("tracers", "Tracers")];
        string[] species = ["Moose", "Brown Bear", "Red Deer"];
        // Each expected step carries the request text in lower case, so "Take me…" is echoed as
        // "take me…". A partial name such as "bear" resolves to "Brown Bear".
        IReadOnlyList<AskStep> Parse(string text) => AskSteps.Parse(text, controls, species);

        Assert.Equal([new AskStep(AskKind.Bring, "bring 3 moose", Species: "Moose", Count: 3)], Parse("bring 3 moose"));
        Assert.Equal([new AskStep(AskKind.GoToNearest, "take me to the nearest bear", Species: "Brown Bear")], Parse("Take me to the nearest bear"));
        Assert.Equal([new AskStep(AskKind.TurnOn, "turn on tracers", "tracers")], Parse("turn on tracers"));
        // A word for a time of day maps to an hour: noon gives 12.
        Assert.Equal([new AskStep(AskKind.SetClock, "noon", Hours: 12)], Parse("noon"));
        Assert.Equal([new AskStep(AskKind.Hunt, "kill the moose for me", Species: "Moose")], Parse("kill the moose for me"));
        Assert.Equal([new AskStep(AskKind.Track, "track the nearest bear", Species: "Brown Bear")], Parse("track the nearest bear"));
        Assert.Equal([new AskStep(AskKind.Show, "show me only red deer", Species: "Red Deer")], Parse("show me only red deer"));
        Assert.Equal([new AskStep(AskKind.AllOff, "everything off")], Parse("everything off"));
        Assert.Equal([new AskStep(AskKind.Back, "go back")], Parse("go back"));
        // An unrecognised request becomes a single NotUnderstood step instead of throwing.
        Assert.Equal(AskKind.NotUnderstood, Assert.Single(Parse("fly me to the moon")).Kind);
    }

    [Fact]
    public void A_typed_request_is_carried_out_step_by_step_and_says_what_it_did_not_understand()
    {
        var done = new List<string>();
        // The constructor arguments are the species source and the bring, go-to and clock
        // callbacks. Each callback logs into done, so the order of the actions can be checked.
        var ask = new AskViewModel(() => ["Moose"], (s, n) => done.Add($"bring {n} {s}"), s => done.Add("go " + s), h => done.Add($"clock {h}"))
        {
            Controls = [("tracers", "Tracers"), ("esp", "ESP")],
            SetControl = (id, on) => done.Add($"{id} {on}"),
        };
        ask.Notify += done.Add;

        // "two" becomes 2, and the text splits at ", then" and "and". "the esp" resolves to the
        // control id esp, and the unknown clause is reported last. The box is cleared after the
        // request runs.
        ask.Text = "bring two moose, then turn on the esp and tracers and fly me to the moon";
        ask.AskCommand.Execute(null);

        Assert.Equal(["bring 2 Moose", "esp True", "tracers True", "Deadeye didn't understand \"fly me to the moon\""], done);
        Assert.Equal("", ask.Text);
    }
}
