namespace Deadeye.Interop;
using System.Diagnostics;
using Deadeye.Core;

/// <summary>Telekinesis — the animal nearest the crosshair held in front of the camera and carried as the player looks; let go, it is thrown along the view with a little lift, under gravity, for a short flight.</summary>
public sealed partial class GravityGun : IDisposable
{
	IGravityIo io;
	internal bool Manual { get; init; }
	public double NowMs => clock.Elapsed.TotalMilliseconds;
	static readonly Vec3 Gravity = new(0, -9.81, 0);
	public const double HoldDistance = 6, PickAngle = 12, PickRange = 200, NearRange = 60, ThrowSpeed = 30, ThrowLift = 4, FlyMs = 1200, StepMs = 12;

	public GravityGun(IGravityIo io) { this.io = io; }

	/// <summary>The creature being carried — zero when empty-handed.</summary>
	public ulong Held => held;
	public string HeldName => name;
	public bool Holding => held != 0;
	public bool Grab()
	{
		var cam = io.Camera();
		if (cam is not { } location) return false;
		var candidates = io.Animals()
			.Where(a => a.Group != "birds" && io.Hurt(a.Character) == false)
			.Select(a => (a, pose: io.Pose(a.Character)))
			.Where(x => x.pose is not null)
			.ToList();
		// Aims at where each animal will be 0.8 s ahead at its current velocity, so a running
		// animal is picked where it is heading.
		ulong pick = AnimalEsp.Pick(location,
			candidates.Select(x => (x.a.Character, x.pose!.Value.Position + x.pose.Value.Velocity * .8)),
			PickAngle, PickRange);
		// With nothing near the crosshair, falls back to the nearest candidate within NearRange.
		if (pick == 0) pick = candidates
			.Select(x => (x.a.Character, distance: (x.pose!.Value.Position - location.Eye).Length))
			.Where(x => x.distance <= NearRange)
			.OrderBy(x => x.distance)
			.Select(x => x.Character)
			.FirstOrDefault();
		if (pick == 0) return false;
		// The pick always comes from candidates, so this lookup finds it.
		var a = candidates.First(x => x.a.Character == pick).a;
		lock (gate)
		{
			held = a.Character;
			name = a.Name;
			kind = a.Name.ToLowerInvariant().Replace(' ', '_');
			group = a.Group;
			// With no last spot, the first step sends zero velocity rather than a jump from an old
			// position.
			last = null;
			lastMs = NowMs;
		}
		Run();
		return true;
	}
	public bool Throw() => Throw(NowMs);
	public bool Throw(double nowMs)
	{
		// Without a camera the animal is dropped, not thrown.
		if (io.Camera() is not { } location) { Drop(); return false; }
		Vec3 at, toward;
		double startMs;
		lock (gate)
		{
			if (held == 0) return false;
			at = last ?? HoldSpot(location);
			var f = location.Forward;
			// Guards against a zero-length forward. Forward is scaled to ThrowSpeed: a forward of
			// length 2 is multiplied by 15, giving 30 m/s plus 4 m/s of lift.
			double fLength = f.Length < 1e-6 ? 1 : f.Length;
			toward = f * (ThrowSpeed / fLength) + new Vec3(0, ThrowLift, 0);
			startMs = nowMs;
			flight = (held, at, toward, startMs);
			held = 0;
		}
		return true;
	}
	public void Drop()
	{
		lock (gate)
		{
			held = 0;
			flight = null;
		}
	}
	/// <summary>Held ahead of the camera, lowered by half the animal's size.</summary>
	Vec3 HoldSpot(CameraPose cam) =>
		cam.Eye + cam.Forward * HoldDistance - new Vec3(0, AnimalEsp.Size(kind, group).Height / 2, 0);
	readonly object gate = new();
	readonly Stopwatch clock = Stopwatch.StartNew();
	Thread? thread;
	volatile bool disposed;
	ulong held;
	string name = "", kind = "", group = "";
	Vec3? last;
	double lastMs;
	(ulong Character, Vec3 Start, Vec3 Toward, double At)? flight;

	/// <summary>Starts the background stepping thread, unless stepping is done manually.</summary>
	void Run()
	{
		if (Manual) return;
		lock (gate)
		{
			// Keeps a single stepping thread.
			if (thread is { IsAlive: true }) return;
			thread = new Thread(Loop) { IsBackground = true, Name = "Deadeye gravity gun", Priority = ThreadPriority.AboveNormal };
			thread.Start();
		}
	}
	void Loop()
	{
		Perf.NameThread();
		// The loop ends once nothing is held or flying, and the next Grab starts a new thread. It
		// ends under the gate and clears the thread there, so a Grab meanwhile is never left unstepped.
		while (true)
		{
			lock (gate) if (disposed || !(Holding || Flying)) { thread = null; return; }
			try { Step(NowMs); }
			catch (Exception) { }
			Thread.Sleep((int)StepMs);
		}
	}
	public void Step(double nowMs)
	{
		lock (gate)
		{
			if (flight is { } f)
			{
				// Ballistic path is start + v·t + ½g·t². At the 1.2 s cutoff, gravity alone has
				// lowered it about 7.1 m.
				double t = (nowMs - f.At) / 1000;
				if (t * 1000 >= FlyMs || !io.Put(f.Character,
					f.Start + f.Toward * t + Gravity * (.5 * t * t),
					f.Toward + Gravity * t))
					flight = null;
			}
			if (held == 0) return;
			if (io.Camera() is not { } location || (io.Hurt(held) is true))
			{
				held = 0;
				return;
			}
			var target = HoldSpot(location);
			// The 5 ms floor keeps the division below from blowing up on back-to-back steps.
			double seconds = Math.Max(.005, (nowMs - lastMs) / 1000);
			var previous = last ?? default;
			var velocity = last is null ? default : (target - previous) * (1 / seconds);
			// A speed above 60 m/s is treated as a camera snap, so the animal is not flung.
			if (velocity.Length > NearRange) velocity = default;
			if (!io.Put(held, target, velocity))
			{
				held = 0;
				return;
			}
			last = target;
			lastMs = nowMs;
		}
	}
	public void Dispose()
	{
		// Clearing held and flight first lets the loop exit on its next check.
		Drop();
		disposed = true;
	}
}
