// Stand-in for Elements.Core's float3, from the host engine, which no registry serves: only the
// members the library calls. +y up, +z forward, +x right.
namespace Elements.Core;

public struct float3
{
    public float x;
    public float y;
    public float z;

    public static float3 Zero => new(0, 0, 0);
    public static float3 Up => new(0, 1, 0);
    public static float3 Down => new(0, -1, 0);
    public static float3 Forward => new(0, 0, 1);

    public float3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public float Magnitude => MathX.Sqrt(x * x + y * y + z * z);

    /// <summary>
    /// The unit vector along this one, or zero for a zero vector.
    /// </summary>
    public float3 Normalized
    {
        get
        {
            float magnitude = Magnitude;
            return magnitude > 0 ? this * (1 / magnitude) : Zero;
        }
    }

    public static float3 operator +(float3 a, float3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static float3 operator -(float3 a, float3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static float3 operator -(float3 a) => new(-a.x, -a.y, -a.z);
    public static float3 operator *(float3 a, float b) => new(a.x * b, a.y * b, a.z * b);

    public override string ToString() => $"[{x:0.000}; {y:0.000}; {z:0.000}]";
}
