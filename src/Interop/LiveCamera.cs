using System.Buffers.Binary;

namespace Deadeye.Interop;

/// <summary>Where the game's camera is and which way it looks: the eye and its three unit axes.</summary>
public readonly record struct CameraPose(Vec3 Eye, Vec3 Forward, Vec3 Right, Vec3 Up);

/// <summary>
/// The game's camera: its matrix is found near the hunter's head and read each time it is asked for; the view's own
/// turn and tilt are narrowed down as the view moves, and once they are, the view can be turned.
/// </summary>
public sealed class LiveCamera
{
    private readonly ProcessMemory _mem;
    private readonly Func<Vec3?> _player;
    private readonly object _gate = new();
    private ulong _eye;
    private FloatSearch? _turn, _tilt;

    internal LiveCamera(ProcessMemory mem, Func<Vec3?> player)
    {
        _mem = mem;
        _player = player;
    }

    /// <summary>The camera now; null until it is found, or when its matrix no longer reads as one.</summary>
    public CameraPose? Pose() => _eye != 0 ? Read(_eye) : null;

    /// <summary>How far the view looks up (negative: down), in degrees.</summary>
    public double? Pitch() => Pose() is { } p ? Math.Asin(Math.Clamp(p.Forward.Y, -1, 1)) * 180 / Math.PI : null;

    /// <summary>Turns the view right by <paramref name="turn"/> and up by <paramref name="tilt"/> degrees; false until the
    /// view's angles are narrowed down.</summary>
    public bool Turn(double turn, double tilt)
    {
        lock (_gate)
        {
            if (_turn is not { Count: > 0 and <= 8 } t || _tilt is not { Count: > 0 and <= 8 } u) return false;
            bool ok = true;
            foreach (var (a, v) in t.Items) ok &= _mem.WriteValue(a, _mem.ReadOr(a, v) + (float)(turn * Math.PI / 180));
            foreach (var (a, v) in u.Items) ok &= _mem.WriteValue(a, Math.Clamp(_mem.ReadOr(a, v) + (float)(tilt * Math.PI / 180), -1.5f, 1.5f));
            return ok;
        }
    }

    /// <summary>The slow part, off the UI thread: finds the matrix when it is lost, gathers the view's angle candidates,
    /// and keeps those that still follow the view.</summary>
    internal void Find()
    {
        if (Pose() is null && _player() is { } me)
        {
            _eye = 0;
            foreach (var at in _mem.FindVector3((float)me.X, (float)(me.Y + LiveLayout.EyeHeight), (float)me.Z, 1.5f))
                if (Read(at) is not null) { _eye = at; break; }
        }
        if (Pose() is not { } pose) return;
        float turn = (float)Math.Atan2(pose.Forward.X, pose.Forward.Z), tilt = (float)Math.Asin(Math.Clamp(pose.Forward.Y, -1, 1));
        lock (_gate)
        {
            if (_turn is not { Count: > 0 } || _tilt is not { Count: > 0 })
            {
                // Angles near zero are everywhere in memory: wait for the view to look somewhere telling.
                if (Math.Abs(turn) < 0.05f || Math.Abs(tilt) < 0.05f) return;
                _turn = FloatSearch.InRange(_mem, turn - 0.002f, turn + 0.002f);
                _tilt = FloatSearch.InRange(_mem, tilt - 0.002f, tilt + 0.002f);
            }
            else
            {
                _turn.Refine((_, now) => Math.Abs(now - turn) < 0.002f);
                _tilt.Refine((_, now) => Math.Abs(now - tilt) < 0.002f);
            }
        }
    }

    /// <summary>Whether <paramref name="at"/> is a pose matrix's eye (or position) row.</summary>
    internal bool IsEye(ulong at) => Read(at) is not null;

    /// <summary>The pose whose eye is at <paramref name="eye"/>, when the three rows before it are unit axes at right
    /// angles.</summary>
    private CameraPose? Read(ulong eye)
    {
        if (_mem.ReadBytes(eye - (ulong)-LiveLayout.CameraRight, 60) is not { } b) return null;
        Vec3 Row(int at) => new(BinaryPrimitives.ReadSingleLittleEndian(b.AsSpan(at)),
            BinaryPrimitives.ReadSingleLittleEndian(b.AsSpan(at + 4)), BinaryPrimitives.ReadSingleLittleEndian(b.AsSpan(at + 8)));
        var (right, up, forward, at) = (Row(0), Row(LiveLayout.CameraUp - LiveLayout.CameraRight),
            Row(LiveLayout.CameraForward - LiveLayout.CameraRight), Row(-LiveLayout.CameraRight));
        static double Dot(Vec3 a, Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        bool unit = new[] { right, up, forward }.All(v => Math.Abs(v.Length - 1) < 0.02);
        bool square = Math.Abs(Dot(right, up)) < 0.02 && Math.Abs(Dot(up, forward)) < 0.02 && Math.Abs(Dot(right, forward)) < 0.02;
        return unit && square && double.IsFinite(at.Length) ? new CameraPose(at, forward, right, up) : null;
    }
}
