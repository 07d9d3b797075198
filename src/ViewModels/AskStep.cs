/*
 * Immutable record with value equality, describing one step: its kind, wording, and optional
 * details.
 */
namespace Deadeye.ViewModels;


/// <summary>
/// Hours defaults to NaN, which never equals itself with ==; test it with double.IsNaN.
/// </summary>
public sealed record AskStep(AskKind Kind, string Said, string? ControlId = null,
    string? Species = null, int Count = 1, double Hours = double.NaN);
