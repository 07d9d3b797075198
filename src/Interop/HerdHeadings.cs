namespace Deadeye.Interop;
using Deadeye.Core;

/// <summary>A herd: its name, how many animals, where its centre is and its ground heading.</summary>
public sealed record HerdHeading(string Name, int Count, Vec3 Centre, Vec3 Velocity)
{
	public double Speed => Velocity.HorizontalLength;
	public bool Moving => Speed >= HerdHeadings.MovingAbove;
	/// <summary>Where the herd will be that many seconds from now — along its heading, at its pace.</summary>
	public Vec3 In(double seconds) => Centre + new Vec3(Velocity.X, 0, Velocity.Z) * seconds;
	/// <summary>
	/// Speed is in metres per second, so 0.5 m/s reads as "30 m a minute".
	/// </summary>
	public string Label => (Count > 1 ? $"{Count} " : "") + Name + " · " + (Moving ? $"heading {HerdHeadings.Compass(Velocity)} · {Speed * 60:0} m a minute" : "resting");
}
public sealed class HerdHeadings
{
	public const double KeepSeconds = 6, HerdMetres = 60, MovingAbove = .25, JumpMetres = 40;
	readonly Dictionary<ulong, List<(double At, Vec3 Centre, string Name)>> seen = [];
	readonly object gate = new();
	/// <summary>One frame's creatures, with a timestamp. A jump farther than JumpMetres restarts that creature's track; creatures missing from the frame are forgotten.</summary>
	public void Record(IEnumerable<(ulong Character, string Name, Vec3 Centre)> animals, double nowMs)
	{
		lock (gate)
		{
			var here = new HashSet<ulong>();
			foreach (var (id, name, centre) in animals)
			{
				// Zero means no creature and is never tracked.
				if (id == 0) continue;
				_ = here.Add(id);
				if (!seen.TryGetValue(id, out var track)) seen[id] = track = [];
				// A jump over 40 m would otherwise read as a burst of speed, so the track starts
				// over.
				if (track.Count > 0 && track[^1].Centre.HorizontalDistanceTo(centre) > JumpMetres) track.Clear();
				track.Add((nowMs, centre, name));
				// Keeps the last 6 s. The sample just added is never pruned.
				track.RemoveAll(s => s.At < nowMs - KeepSeconds * 1000);
			}
			// Creatures absent from this frame lose their track.
			foreach (var id in seen.Keys.Where(k => !here.Contains(k)).ToList()) _ = seen.Remove(id);
		}
	}
	/// <summary>Forgets every track.</summary>
	public void Clear()
	{
		lock (gate) seen.Clear();
	}
	/// <summary>The named herds right now, nearest first when <paramref name="me"/> is given (the centre's height is the creatures'; the heading's is zero). Heading over the kept track; a track shorter than a second has none.</summary>
	public IReadOnlyList<HerdHeading> Herds(Vec3? me = null)
	{
		List<(string Name, Vec3 Centre, Vec3 Velocity)> snap;
		lock (gate)
			snap = seen.Values
				.Where(l => l.Count > 0)
				.Select(l =>
				{
					var (t0, c0, _) = l[0];
					var (t1, c1, n) = l[^1];
					double dt = (t1 - t0) / 1000;
					// Ground velocity comes from the oldest and newest samples: 10 m east over 5 s
					// gives 2 m/s. Under a second of history gives zero, shown as resting.
					var v = dt < 1 ? default : new Vec3((c1.X - c0.X) / dt, 0, (c1.Z - c0.Z) / dt);
					return (n, c1, v);
				})
				.ToList();
		// each creature joins every cluster of its own name with a member within HerdMetres, merging them; with none, it starts its own.
		var clusters = new List<List<(string Name, Vec3 Centre, Vec3 Velocity)>>();
		foreach (var a in snap)
		{
			// Merging makes clusters transitive, so a chain of animals each within 60 m of the
			// next forms one herd.
			var joined = clusters.Where(c => c[0].Name == a.Name && c.Any(x => x.Centre.HorizontalDistanceTo(a.Centre) <= HerdMetres)).ToList();
			if (joined.Count == 0) clusters.Add([a]);
			else { joined[0].Add(a); foreach (var c in joined.Skip(1)) { joined[0].AddRange(c); _ = clusters.Remove(c); } }
		}
		var herds = clusters.Select(c => new HerdHeading(c[0].Name, c.Count,
			new Vec3(c.Average(x => x.Centre.X), c.Average(x => x.Centre.Y), c.Average(x => x.Centre.Z)),
			new Vec3(c.Average(x => x.Velocity.X), 0, c.Average(x => x.Velocity.Z)))).ToList();
		return me is not { } here ? herds
			: herds.OrderBy(h => h.Centre.HorizontalDistanceTo(here)).ToList();
	}
	static readonly string[] Points = ["N", "NE", "E", "SE", "S", "SW", "W", "NW"];
	public static string Compass(Vec3 v)
	{
		// A bearing of 0 is -Z (north) and 90 is +X (east). Adding 360 and taking the remainder
		// maps atan2's range into [0, 360).
		double b = (Math.Atan2(v.X, -v.Z) * 180 / Math.PI + 360) % 360;
		// The modulo wraps bearings from 337.5 upward back to N, for example 350/45 rounds to 8,
		// which becomes 0.
		return Points[(int)Math.Round(b / 45) % 8];
	}
}
