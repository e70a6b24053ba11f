/*
 * Tests for building, editing and solving a bone chain. The helpers build a straight four-bone
 * chain or a forked eight-bone chain from initial positions. Tests that read children or lengths,
 * or that solve, call Rebuild first. Solving tests then reset to the initial pose, set effector
 * targets and call Solve. Rotation checks follow a solve with three calls, in order: internal
 * directions, effector rotations, external rotations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elements.Core;
using Xunit;

namespace StrikePose.Tests;

public class BoneChainTests
{
    /// <summary>
    /// Turns +z onto +x while keeping +y, so it leaves vectors along y unchanged. One test uses it
    /// as both an initial rotation and an effector's target rotation.
    /// </summary>
    static readonly floatQ QuarterTurn = floatQ.LookRotation(new float3(1, 0, 0), new float3(0, 1, 0));

    /// <summary>
    /// Adds a bone at the given initial position, with an identity initial rotation.
    /// </summary>
    static Bone Add(BoneChain chain, Bone parent, float x, float y, float z)
    {
        Bone bone = chain.AddBone();
        bone.Parent = parent;
        bone.InitialPosition = new float3(x, y, z);
        bone.InitialRotation = floatQ.Identity;
        return bone;
    }

    /// <summary>
    /// Four bones up the y axis, one apart, the root at the origin.
    /// </summary>
    static BoneChain Straight()
    {
        BoneChain chain = new();
        Bone parent = null;
        // The first pass gives a null parent, so bone 0 is the root and each later bone hangs from
        // the one before it.
        for (int i = 0; i < 4; i++)
            parent = Add(chain, parent, 0, i, 0);
        return chain;
    }

    /// <summary>
    /// A trunk with three branches of two bones, added out of depth-first order: bones 2, 3 and 4
    /// are the first bones of branches a, b and c; 6, 5 and 7 their tips.
    /// </summary>
    static BoneChain Forked()
    {
        BoneChain chain = new();
        Bone root = Add(chain, null, 1, 0, 0);
        Bone trunk = Add(chain, root, 1, 1, 0);
        Bone a = Add(chain, trunk, 0, 2, 0);
        Bone b = Add(chain, trunk, 2, 2, 0);
        Bone c = Add(chain, trunk, 1, 2, 0);
        // Adding b's tip before a's gives index 5 to b's tip and 6 to a's tip. This is why the
        // depth-first sort puts 6 before 5.
        Add(chain, b, 3, 3, 0);
        Add(chain, a, -1, 3, 0);
        Add(chain, c, 1, 3, 0);
        return chain;
    }

    /// <summary>
    /// Rebuild computes Length from the initial positions. The check confirms that a solved pose
    /// keeps each parent-to-child distance to 3 decimals. The root is skipped because it has no
    /// parent.
    /// </summary>
    static void AssertLengthsKept(BoneChain chain)
    {
        foreach (Bone bone in chain.Bones.Where(bone => bone.Parent is not null))
            Assert.Equal(bone.Length, (bone.Position - bone.Parent.Position).Magnitude, 3);
    }

    [Fact]
    public void BonesAreAddedParentedCountedAndRemoved()
    {
        BoneChain chain = Straight();
        chain.Rebuild();
        Bone root = chain.GetBone(0);
        Assert.Null(root.Parent);
        Assert.Equal(1, root.ChildCount);
        Assert.Same(chain.GetBone(1), root.GetChild(0));

        // Growing the chain adds parentless bones, as the next asserts show.
        chain.SetBoneCount(6);
        Assert.Equal(6, chain.BoneCount);
        Assert.Null(chain.GetBone(5).Parent);
        Bone trimmed = chain.GetBone(3);
        chain.AddEffector(trimmed);
        // Shrinking removes bones from the end. Bone 3 and its effector go with it, while bone 1
        // keeps its initial y of 1.
        chain.SetBoneCount(2);
        Assert.Equal(2, chain.BoneCount);
        Assert.True(trimmed.IsRemoved);
        Assert.Equal(0, chain.EffectorCount);
        Assert.Equal(1, chain.GetBone(1).InitialPosition.y);

        Bone last = chain.GetBone(1);
        chain.RemoveLastBone();
        Assert.True(last.IsRemoved);
        // A removed bone throws on any use, even on reading its parent.
        Assert.Throws<InvalidOperationException>(() => last.Parent);

        Bone added = chain.AddBone();
        chain.RemoveBone(added);
        chain.AddBone();
        // Trace: the count goes 1, then 2, 1, 2. Removing index 0 then leaves only the second
        // added bone, which is reindexed to 0.
        chain.RemoveBoneAt(0);
        Assert.True(root.IsRemoved);
        Assert.Equal(1, chain.BoneCount);
        Assert.Equal(0, chain.GetBone(0).Index);

        Bone kept = chain.GetBone(0);
        chain.Clear();
        Assert.Equal(0, chain.BoneCount);
        Assert.Throws<InvalidOperationException>(() => kept.Parent = null);
        // A bone that belongs to another chain is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => Straight().RemoveBone(chain.AddBone()));
    }

    [Fact]
    public void EffectorsAreOnePerBoneOfTheirOwnChain()
    {
        BoneChain chain = Straight();
        Bone tip = chain.GetBone(3);
        Effector effector = chain.AddEffector(tip);
        Assert.Same(effector, chain.TryGetEffector(tip));
        Assert.Same(effector, chain.GetEffectorOrAdd(tip));
        Assert.Throws<InvalidOperationException>(() => chain.AddEffector(tip));
        Assert.Throws<ArgumentException>(() => chain.AddEffector(Straight().GetBone(0)));
        Assert.Throws<ArgumentException>(() => Straight().RemoveEffector(effector));

        Assert.True(chain.RemoveEffectorForBone(tip));
        Assert.False(chain.RemoveEffectorForBone(tip));
        Assert.Null(chain.TryGetEffector(tip));
        // Once the effector is removed, GetEffectorOrAdd creates a new one instead of returning
        // the old instance.
        Assert.NotSame(effector, chain.GetEffectorOrAdd(tip));
        Assert.True(chain.RemoveEffector(chain.TryGetEffector(tip)));
        Assert.Equal(0, chain.EffectorCount);
    }

    [Fact]
    public void EffectorsSortDepthFirstWithEachSubtreeTogether()
    {
        BoneChain chain = Forked();
        List<Effector> effectors = new[] { 5, 6, 2, 1 }.Select(i => chain.AddEffector(chain.GetBone(i))).ToList();
        // From 5, 6, 2, 1 the sort gives trunk 1, then branch a's base 2 and tip 6, then b's tip
        // 5. This follows the order in which the trunk's children were added.
        effectors.Sort();
        Assert.Equal(new[] { 1, 2, 6, 5 }, effectors.Select(effector => effector.TargetBone.Index));
    }

    [Fact]
    public void RebuildFindsChildrenTerminalsAndLengths()
    {
        BoneChain chain = Forked();
        chain.Rebuild();
        Assert.Equal(new[] { 2, 3, 4 }, Enumerable.Range(0, 3).Select(i => chain.GetChildIndex(1, i)));
        // The order of terminals isn't fixed, so they are sorted before comparing.
        Assert.Equal(new[] { 5, 6, 7 }, chain.TerminalBoneIndexes.OrderBy(i => i));
        Assert.Equal(0, chain.GetBone(0).Length);
        // Bone a sits at (0,2,0) and the trunk at (1,1,0), so the bone's length is the square root
        // of 2.
        Assert.Equal(MathF.Sqrt(2), chain.GetBone(2).Length, 5);
    }

    [Fact]
    public void RebuildRefusesABoneWithoutAValidParent()
    {
        BoneChain orphan = Straight();
        // Bone 2 becomes a second root, and Rebuild refuses it.
        orphan.GetBone(2).Parent = null;
        Assert.Throws<Exception>(() => orphan.Rebuild());

        BoneChain selfParented = Straight();
        selfParented.GetBone(2).ParentIndex = 2;
        Assert.Throws<Exception>(() => selfParented.Rebuild());
    }

    [Fact]
    public void StraightChainReachesAReachableTargetAndStraightensTowardAnUnreachableOne()
    {
        BoneChain chain = Straight();
        Effector effector = chain.AddEffector(chain.GetBone(3));
        chain.Rebuild();
        chain.ResetToInitialPose();

        // The target's distance from the root is sqrt(4.75), about 2.18. That is within the
        // chain's reach of 3.
        effector.TargetPosition = new float3(1.5f, 1.5f, 0.5f);
        chain.Solve(30);
        Near.Equal(effector.TargetPosition, chain.GetBone(3).Position, 1e-2f);
        // A tolerance of 0 requires the root to stay exactly in place.
        Near.Equal(new float3(0, 0, 0), chain.GetBone(0).Position, 0);
        AssertLengthsKept(chain);

        // A target at 10 lies beyond the reach of 3, so the bones lay out straight along +x with
        // bone i at (i,0,0).
        effector.TargetPosition = new float3(10, 0, 0);
        chain.Solve(30);
        for (int i = 0; i < 4; i++)
            Near.Equal(new float3(i, 0, 0), chain.GetBone(i).Position, 1e-2f);
    }

    [Fact]
    public void ForkedChainBringsEachTipNearItsTarget()
    {
        BoneChain chain = Forked();
        // The tips leaned 30 degrees toward +z about the root: the trunk must lean too.
        float3[] targets = { new(-1, 2.6f, 1.5f), new(3, 2.6f, 1.5f), new(1, 2.6f, 1.5f) };
        // The tip indexes match the targets' order: a's tip 6, b's tip 5, c's tip 7.
        int[] tips = { 6, 5, 7 };
        for (int i = 0; i < 3; i++)
            chain.AddEffector(chain.GetBone(tips[i])).TargetPosition = targets[i];
        chain.Rebuild();
        chain.ResetToInitialPose();

        chain.Solve(30);
        for (int i = 0; i < 3; i++)
            Near.Equal(targets[i], chain.GetBone(tips[i]).Position, 5e-2f);
        Near.Equal(new float3(1, 0, 0), chain.GetBone(0).Position, 0);
        AssertLengthsKept(chain);
    }

    [Fact]
    public void BonesTurnToTheSolvedPose()
    {
        BoneChain chain = Straight();
        // Bone 1's +z lies along the bone; bone 2 is turned a quarter about +y.
        chain.GetBone(1).InitialRotation = floatQ.LookRotation(new float3(0, 1, 0), new float3(0, 0, -1));
        chain.GetBone(2).InitialRotation = QuarterTurn;
        Effector effector = chain.AddEffector(chain.GetBone(3));
        effector.TargetRotation = QuarterTurn;
        chain.Rebuild();

        void Turn()
        {
            chain.ComputeInternalDirections();
            chain.ApplyEffectorRotations();
            chain.ComputeExternalRotations();
        }

        chain.ResetToInitialPose();
        Turn();
        // In the initial pose every bone keeps its initial rotation, except the tip, which takes
        // the effector's target rotation.
        for (int i = 0; i < 3; i++)
            Near.Equal(chain.GetBone(i).InitialRotation, chain.GetBone(i).Rotation);
        Near.Equal(QuarterTurn, chain.GetBone(3).Rotation);

        effector.TargetPosition = new float3(1.5f, 1.5f, 0.5f);
        chain.Solve(30);
        Turn();
        Near.Equal(QuarterTurn, chain.GetBone(3).Rotation);
        for (int i = 0; i < 3; i++)
        {
            Bone bone = chain.GetBone(i);
            // This direction is unnormalized, but the bones in Straight are one apart, so its
            // length is already 1.
            float3 initialDirection = bone.InitialPosition - bone.GetChild(0).InitialPosition;
            float3 solvedDirection = (bone.Position - bone.GetChild(0).Position).Normalized;
            // Each solved bone direction must equal the initial one, carried by the bone's turn
            // relative to its initial rotation.
            Near.Equal(solvedDirection, bone.Rotation * (bone.InitialRotation.Inverted * initialDirection));
        }
    }

    [Fact]
    public void FixingChildrenCarriesDirectChildrenOnly()
    {
        BoneChain chain = Straight();
        chain.Rebuild();
        chain.ResetToInitialPose();
        Bone bone = chain.GetBone(1);
        bone.Position = new float3(5, 0, 0);
        bone.Rotation = QuarterTurn;

        // Bone 2 is placed at (5,0,0) plus QuarterTurn applied to its initial offset (0,1,0),
        // which gives (5,1,0). Bone 3, a grandchild, is left exactly where it was.
        bone.FixChildrenToRelativeToCurrentPose();
        Near.Equal(new float3(5, 0, 0) + QuarterTurn * new float3(0, 1, 0), chain.GetBone(2).Position);
        Near.Equal(QuarterTurn, chain.GetBone(2).Rotation);
        Near.Equal(new float3(0, 3, 0), chain.GetBone(3).Position, 0);
    }
}
