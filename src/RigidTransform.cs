using Elements.Core;

namespace StrikePose;

/// <summary>
/// A target pose: a world space position and rotation.
/// </summary>
public struct RigidTransform
{
    public float3 position;
    public floatQ rotation;

    public RigidTransform(ref float3 position, ref floatQ rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }
}
