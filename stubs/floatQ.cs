// Stand-in for Elements.Core's floatQ, from the host engine, which no registry serves: only the
// members the library calls. A unit quaternion; +y up, +z forward, +x right.
namespace Elements.Core;

public struct floatQ
{
    public float x;
    public float y;
    public float z;
    public float w;

    public static floatQ Identity => new(0, 0, 0, 1);

    public floatQ(float x, float y, float z, float w)
    {
        this.x = x;
        this.y = y;
        this.z = z;
        this.w = w;
    }

    /// <summary>
    /// The opposite turn.
    /// </summary>
    public floatQ Inverted
    {
        get
        {
            float lengthSquared = x * x + y * y + z * z + w * w;
            return new(-x / lengthSquared, -y / lengthSquared, -z / lengthSquared, w / lengthSquared);
        }
    }

    /// <summary>
    /// Turns +z onto forward and +y toward up.
    /// </summary>
    public static floatQ LookRotation(float3 forward, float3 up)
    {
        float3 f = forward.Normalized;
        float3 r = MathX.Cross(up, f).Normalized;
        float3 u = MathX.Cross(f, r);

        // Columns r, u and f of the rotation matrix, turned into a quaternion.
        float trace = r.x + u.y + f.z;
        if (trace > 0)
        {
            float s = MathX.Sqrt(trace + 1) * 2;
            return new((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, s / 4);
        }
        if (r.x > u.y && r.x > f.z)
        {
            float s = MathX.Sqrt(1 + r.x - u.y - f.z) * 2;
            return new(s / 4, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
        }
        if (u.y > f.z)
        {
            float s = MathX.Sqrt(1 + u.y - r.x - f.z) * 2;
            return new((u.x + r.y) / s, s / 4, (f.y + u.z) / s, (f.x - r.z) / s);
        }
        float t = MathX.Sqrt(1 + f.z - r.x - u.y) * 2;
        return new((f.x + r.z) / t, (f.y + u.z) / t, t / 4, (r.y - u.x) / t);
    }

    /// <summary>
    /// The least turn that takes the direction from onto the direction to.
    /// </summary>
    public static floatQ FromToRotation(float3 from, float3 to)
    {
        float3 a = from.Normalized;
        float3 b = to.Normalized;
        float dot = MathX.Dot(a, b);
        if (dot < -0.999999f)
        {
            // Opposite directions: half a turn about any axis across them.
            float3 axis = MathX.Cross(new float3(1, 0, 0), a);
            if (axis.Magnitude < 1e-3f) axis = MathX.Cross(float3.Up, a);
            axis = axis.Normalized;
            return new(axis.x, axis.y, axis.z, 0);
        }
        float3 c = MathX.Cross(a, b);
        return Normalize(new floatQ(c.x, c.y, c.z, 1 + dot));
    }

    private static floatQ Normalize(floatQ q)
    {
        float length = MathX.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
        return new(q.x / length, q.y / length, q.z / length, q.w / length);
    }

    public static floatQ operator *(floatQ a, floatQ b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static float3 operator *(floatQ q, float3 v)
    {
        float3 axis = new(q.x, q.y, q.z);
        float3 t = MathX.Cross(axis, v) * 2;
        return v + t * q.w + MathX.Cross(axis, t);
    }

    public override string ToString() => $"[{x:0.000}; {y:0.000}; {z:0.000}; {w:0.000}]";
}
