// Stand-in for Elements.Core's MathX, from the host engine, which no registry serves: only the
// members the library calls.
using System;

namespace Elements.Core;

public static class MathX
{
    public static int Max(int a, int b) => Math.Max(a, b);
    public static float Abs(float value) => MathF.Abs(value);
    public static float Sqrt(float value) => MathF.Sqrt(value);
    public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);

    public static float Dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

    public static float3 Cross(float3 a, float3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

    public static float Distance(ref float3 a, ref float3 b) => (a - b).Magnitude;
}
