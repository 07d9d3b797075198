using Deadeye.Interop;

namespace Deadeye.ViewModels;

/// <summary>One animal as the spook watch sees it: who, its group, where and how fast it moves.</summary>
public readonly record struct SpookAnimal(ulong Character, string Name, string Group, Vec3 At, double Speed);

/// <summary>Animals of one kind that bolted together: when, how many, how far from you, and why if known.</summary>
public sealed record SpookEvent(DateTime When, string Name, int Count, double Distance, string Cause, bool Known);
