/*
 * Records one shot's outcome as display text; ShotSetupStats folds a setup's shots into counts,
 * mean errors and a summary label.
 */
namespace Deadeye.ViewModels;

/// <summary>What came of one shot.</summary>
public sealed record LiveShot(DateTime When, string Animal, string Setup, double Distance, double Speed, double Lead,
                              double PredictionError, double AimError, bool? Hit)
{
    /// <summary>
    /// Speeds under 0.3 m/s drop the speed part; errors print times 100 as centimetres, so AimError
    /// 0.12 shows "12 cm".
    /// </summary>
    public string Feedback => $"Shot · {Animal} · {Distance:0} m" + (Speed >= 0.3 ? $" at {Speed:0.0} m/s" : "") +
        $" · landed {AimError * 100:0} cm from the vitals" + (Hit is true ? " · hit" : Hit is false ? " · no hit" : "");

    /// <summary>
    /// A null Hit reads "hit not known" rather than a miss.
    /// </summary>
    public string Line => $"{When:HH:mm:ss}  {Animal} · {Distance:0} m · " +
        (Speed >= 0.3 ? $"{Speed:0.0} m/s, led {Lead:0.0} m" : "standing") + " · " +
        $"predicted within {PredictionError * 100:0} cm · landed {AimError * 100:0} cm off · " +
        (Hit is true ? "HIT" : Hit is false ? "no hit" : "hit not known");
}

/// <summary>The running account of all shots for one setup.</summary>
public sealed record ShotSetupStats(string Setup, int Shots, int Hits, int Known, double MeanPrediction,
                                    double MeanAim)
{
    /// <summary>
    /// Known counts only shots with a non-null Hit; an empty list yields zero means because Average
    /// would throw.
    /// </summary>
    public static ShotSetupStats Of(string setup, IReadOnlyList<LiveShot> shots) =>
        new(setup, shots.Count, shots.Count(s => s.Hit == true), shots.Count(s => s.Hit is not null),
            shots.Count == 0 ? 0 : shots.Average(s => s.PredictionError), shots.Count == 0 ? 0 : shots.Average(s => s.AimError));

    /// <summary>
    /// With outcomes known this shows e.g. "3/4 hits", otherwise the plain shot count.
    /// </summary>
    public string Label => $"{Setup}: {(Known > 0 ? $"{Hits}/{Known} hits" : $"{Shots} shots")} · predicted within {MeanPrediction * 100:0} cm on average · landed {MeanAim * 100:0} cm off";
}
