using Elements.Core;
using Xunit;

namespace StrikePose.Tests;

static class Near
{
    public static void Equal(float3 expected, float3 actual, float tolerance = 1e-3f)
    {
        Assert.True((expected - actual).Magnitude <= tolerance, $"expected {expected}, got {actual}");
    }

    /// <summary>
    /// Two rotations are equal when they turn the x and y axes alike (q and -q are one rotation).
    /// </summary>
    public static void Equal(floatQ expected, floatQ actual, float tolerance = 1e-3f)
    {
        Equal(expected * new float3(1, 0, 0), actual * new float3(1, 0, 0), tolerance);
        Equal(expected * new float3(0, 1, 0), actual * new float3(0, 1, 0), tolerance);
    }
}
