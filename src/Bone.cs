using System;
using Elements.Core;

namespace StrikePose;

/// <summary>
/// Represents a node in a <see cref="BoneChain"/>. Each <see cref="Bone"/> belongs to a <see cref="BoneChain"/>.
/// </summary>
public class Bone
{
    /// <summary>
    /// The <see cref="BoneChain"/> that this <see cref="Bone"/> belongs to
    /// </summary>
    public BoneChain Chain { get; private set; }

    /// <summary>
    /// The index of the Bone, relative to its chain
    /// </summary>
    public int Index { get; internal set; }

    /// <summary>
    /// Gets whether this bone has been removed from the <see cref="BoneChain"/>
    /// </summary>
    public bool IsRemoved => Index < 0;

    /// <summary>
    /// Gets a mutable reference to the world space position of this <see cref="Bone"/>
    /// </summary>
    public ref float3 Position => ref Chain.Positions[Index];

    /// <summary>
    /// Gets a mutable reference to the world space forward direction, where forward is defined as Front-To-Back.
    /// </summary>
    public ref float3 Forward => ref Chain.ForwardDirs[Index];

    /// <summary>
    /// Gets a mutable reference to the world space up direction, where up is defined as Bottom-To-Top.
    /// </summary>
    public ref float3 Up => ref Chain.UpDirs[Index];

    /// <summary>
    /// Gets a mutable reference to the world space rotation.
    /// </summary>
    public ref floatQ Rotation => ref Chain.Rotations[Index];

    /// <summary>
    /// Gets a mutable reference to the world space position, prior to calling any solve methods
    /// </summary>
    public ref float3 InitialPosition => ref Chain.InitialPositions[Index];

    /// <summary>
    /// Gets a mutable reference to the world space rotation, prior to calling any solve methods
    /// </summary>
    public ref floatQ InitialRotation => ref Chain.InitialRotations[Index];

    /// <summary>
    /// Gets a mutable reference to the initial Front-To-Back direction
    /// </summary>
    public ref float3 InitialForward => ref Chain.InitialFowardDirs[Index];

    /// <summary>
    /// Gets a mutable reference to the initial Bottom-To-Top direction
    /// </summary>
    public ref float3 InitialUp => ref Chain.InitialUpDirs[Index];

    /// <summary>
    /// Gets the length of the bone. This is the distance between this bone and its parent.
    /// The root bone always has length 0.
    /// </summary>
    public float Length => Chain.BoneLengths[Index];

    /// <summary>
    /// Gets an index reference to the parent <see cref="Bone"/>.
    /// </summary>
    public ref int ParentIndex => ref Chain.ParentIndexes[Index];

    /// <summary>
    /// The number of child bones that this <see cref="Bone"/> has
    /// </summary>
    public int ChildCount => Chain.GetChildBoneCount(Index);

    /// <summary>
    /// Gets a child bone at the specified index
    /// </summary>
    public Bone GetChild(int childIndex) => Chain.GetBone(Chain.GetChildIndex(Index, childIndex));

    /// <summary>
    /// Gets or sets the parent <see cref="Bone"/>. Set to <see langword="null"/> to DisconnectParent.
    /// </summary>
    public Bone Parent
    {
        // Throws once the bone has been removed. A negative ParentIndex means this bone is a root.
        get
        {
            CheckRemoved();
            int idx = ParentIndex;
            if (idx < 0) return null;
            return Chain.GetBone(idx);
        }
        set
        {
            CheckRemoved();
            // Assigning the current parent again is a no-op.
            if (ReferenceEquals(value, Parent)) return;

            if (value is not null) Chain.CheckBoneArgument(value);
            // Null stores -1, which marks the bone as a root.
            ParentIndex = value?.Index ?? -1;
        }
    }

    public Bone(BoneChain chain, int index)
    {
        Chain = chain;
        Index = index;
    }

    /// <summary>
    /// Gives each direct child, relative to this bone's current position and rotation, the offset
    /// and rotation it had relative to this bone's initial ones. Grandchildren stay where they are.
    /// </summary>
    public void FixChildrenToRelativeToCurrentPose()
    {
        floatQ turn = Rotation * InitialRotation.Inverted;
        for (int i = 0; i < ChildCount; i++)
        {
            Bone child = GetChild(i);
            child.Position = Position + turn * (child.InitialPosition - InitialPosition);
            child.Rotation = turn * child.InitialRotation;
        }
    }

    /// <summary>
    /// Detaches the handle; IsRemoved becomes true and further member access fails.
    /// </summary>
    internal void Remove()
    {
        CheckRemoved();

        Chain = null;
        Index = -1;
    }

    private void CheckRemoved()
    {
        if (IsRemoved) throw new InvalidOperationException("This bone has been removed");
    }
}
