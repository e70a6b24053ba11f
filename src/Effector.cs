using System;
using System.Collections.Generic;
using Elements.Core;

namespace StrikePose;

/// <summary>
/// A target position and rotation for one bone of a <see cref="BoneChain"/>.
/// </summary>
public class Effector : IComparable<Effector>
{
    public Bone TargetBone { get; private set; }

    public BoneChain Chain { get; private set; }

    public float3 TargetPosition;
    public floatQ TargetRotation = floatQ.Identity;

    public Effector(Bone targetBone)
    {
        TargetBone = targetBone;
        Chain = targetBone.Chain;
    }

    /// <summary>
    /// Depth-first order of the hierarchy: an ancestor comes before its descendants, and the
    /// effectors of one subtree stand together, whatever order the bones were added in.
    /// </summary>
    public int CompareTo(Effector other)
    {
        List<int> path = GetPathFromRoot();
        List<int> otherPath = other.GetPathFromRoot();
        for (int i = 0; i < path.Count && i < otherPath.Count; i++)
        {
            if (path[i] != otherPath[i]) return path[i].CompareTo(otherPath[i]);
        }
        return path.Count.CompareTo(otherPath.Count);
    }

    private List<int> GetPathFromRoot()
    {
        List<int> path = new();
        for (int boneIndex = TargetBone.Index; boneIndex >= 0; boneIndex = Chain.ParentIndexes[boneIndex])
            path.Insert(0, boneIndex);
        return path;
    }
}
