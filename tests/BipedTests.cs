/*
 * xUnit tests that build a T-posed biped for each mix of neck, shoulders and spine bone count, set
 * head, hand, foot or hips targets, call Solve and check the solved bones. The T-pose helper has a
 * fixed order: RebuildBones makes the bones, Place sets their initial pose, RebuildIK reads that
 * pose, and only then are targets set. Every test starts with targets on the untouched initial
 * pose, so one that changes a few targets leaves the rest at rest. The checks cover the hierarchy,
 * refused configs, the skeleton's frame, recovery of a turned and moved pose, bending toward
 * reachable targets, straightening toward an unreachable one, and a hips target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elements.Core;
using Xunit;

namespace StrikePose.Tests;

public class BipedTests
{
    static readonly float3 Up = new(0, 1, 0);
    /// <summary>
    /// A look rotation with forward +x and up +y takes +z onto +x, a quarter turn about +y.
    /// </summary>
    static readonly floatQ QuarterTurn = floatQ.LookRotation(new float3(1, 0, 0), Up);

    /// <summary>
    /// Neck on and off, shoulders on and off, one to three spine bones.
    /// </summary>
    public static IEnumerable<object[]> Configs() =>
        from neck in new[] { false, true }
        from shoulders in new[] { false, true }
        from spine in new[] { 1, 2, 3 }
        select new object[] { neck, shoulders, spine };

    /// <summary>
    /// A T-posed biped: +y up, facing +z, left at -x, straight limbs, identity rotations.
    /// </summary>
    static Biped TPose(bool neck, bool shoulders, int spineBones)
    {
        Biped biped = new();
        biped.RebuildBones(new BipedConfig { HasNeck = neck, HasShoulders = shoulders, SpineBoneCount = spineBones });
        Place(biped.Spine.Head, 0, 1.7f, 0);
        // Neck is null when the config has none; Place skips null, so the same calls serve every
        // config.
        Place(biped.Spine.Neck, 0, 1.55f, 0);
        for (int i = 0; i < spineBones; i++)
            Place(biped.Spine.GetSpineBone(i), 0, 1.4f - 0.4f * i / spineBones, 0);
        // Arms take SpineTop's height so each arm lies level with the bone it hangs from in every
        // config.
        float y = biped.Spine.SpineTop.InitialPosition.y;
        foreach ((BipedArm arm, float side) in new[] { (biped.LeftArm, -1f), (biped.RightArm, 1f) })
        {
            Place(arm.Shoulder, 0.15f * side, y, 0);
            Place(arm.UpperArm, 0.3f * side, y, 0);
            Place(arm.LowerArm, 0.6f * side, y, 0);
            Place(arm.Hand, 0.85f * side, y, 0);
        }
        foreach ((BipedLeg leg, float side) in new[] { (biped.LeftLeg, -1f), (biped.RightLeg, 1f) })
        {
            Place(leg.UpperLeg, 0.1f * side, 0.9f, 0);
            Place(leg.LowerLeg, 0.1f * side, 0.5f, 0);
            Place(leg.Foot, 0.1f * side, 0.1f, 0);
        }
        // Must follow every Place call, since the skeleton's frame and bone lengths are taken from
        // the initial pose.
        biped.RebuildIK();
        SetTargets(biped, floatQ.Identity, new float3(0, 0, 0));
        return biped;
    }

    static void Place(Bone bone, float x, float y, float z)
    {
        // Neck and Shoulder bones are null when the config leaves them out.
        if (bone is null) return;
        bone.InitialPosition = new float3(x, y, z);
        bone.InitialRotation = floatQ.Identity;
    }

    static RigidTransform Pose(float3 position, floatQ rotation) => new(ref position, ref rotation);

    /// <summary>
    /// Head, hand and foot targets on the initial pose, turned and moved.
    /// </summary>
    static void SetTargets(Biped biped, floatQ turn, float3 move)
    {
        // Turns the initial position about the world origin, then moves it; the rotation is the
        // turn applied to the initial rotation.
        RigidTransform Target(Bone bone) => Pose(turn * bone.InitialPosition + move, turn * bone.InitialRotation);
        biped.Spine.TargetHeadPose = Target(biped.Spine.Head);
        biped.LeftArm.TargetHandPose = Target(biped.LeftArm.Hand);
        biped.RightArm.TargetHandPose = Target(biped.RightArm.Hand);
        biped.LeftLeg.TargetFootPose = Target(biped.LeftLeg.Foot);
        biped.RightLeg.TargetFootPose = Target(biped.RightLeg.Foot);
    }

    /// <summary>
    /// Depth-first through GetChild, starting with the bone itself, so Skip(1) later drops only the
    /// head, which is the root.
    /// </summary>
    static IEnumerable<Bone> AllBones(Bone bone) =>
        new[] { bone }.Concat(Enumerable.Range(0, bone.ChildCount).SelectMany(i => AllBones(bone.GetChild(i))));

    [Theory]
    [MemberData(nameof(Configs))]
    public void RebuildBonesHangsEachPartWhereItBelongs(bool neck, bool shoulders, int spineBones)
    {
        Biped biped = TPose(neck, shoulders, spineBones);
        BipedSpine spine = biped.Spine;
        Assert.Null(spine.Head.Parent);
        Assert.Equal(0, spine.Head.Index);
        Assert.Same(neck ? spine.Head : null, spine.Neck?.Parent);
        Assert.Same(spine.Neck ?? spine.Head, spine.SpineTop.Parent);
        for (int i = 1; i < spineBones; i++)
            Assert.Same(spine.GetSpineBone(i - 1), spine.GetSpineBone(i).Parent);
        foreach (BipedArm arm in new[] { biped.LeftArm, biped.RightArm })
        {
            Assert.Same(shoulders ? spine.SpineTop : null, arm.Shoulder?.Parent);
            Assert.Same(arm.Shoulder ?? spine.SpineTop, arm.UpperArm.Parent);
            Assert.Same(arm.LowerArm, arm.Hand.Parent);
        }
        foreach (BipedLeg leg in new[] { biped.LeftLeg, biped.RightLeg })
        {
            Assert.Same(spine.SpineBottom, leg.UpperLeg.Parent);
            Assert.Same(leg.LowerLeg, leg.Foot.Parent);
        }
        // Head, optional neck, spine bones, three or four bones per arm, three per leg: with neck,
        // shoulders and two spine bones, 1 + 1 + 2 + 8 + 6 = 18.
        Assert.Equal(1 + (neck ? 1 : 0) + spineBones + 2 * (shoulders ? 4 : 3) + 6, AllBones(spine.Head).Count());
    }

    [Fact]
    public void RebuildBonesRefusesANullConfigAndASpinelessOne()
    {
        Biped biped = new();
        Assert.Throws<ArgumentNullException>(() => biped.RebuildBones(null));
        Assert.Throws<ArgumentOutOfRangeException>(() => biped.RebuildBones(new BipedConfig { SpineBoneCount = 0 }));
    }

    [Fact]
    public void RebuildIKReadsTheSkeletonsFrame()
    {
        Biped biped = TPose(true, true, 2);
        // Up runs from the feet's midpoint (0, 0.1, 0) to the head (0, 1.7, 0); right runs from
        // the left to the right upper leg along +x, and the cross product of +x and +y gives
        // forward +z.
        Near.Equal(Up, biped.SkeletonUp);
        Near.Equal(new float3(0, 0, 1), biped.SkeletonForward);
        // A bone's length is its distance from its parent: 0.85 - 0.6 for the hand.
        Assert.Equal(0.25f, biped.LeftArm.Hand.Length, 5);
    }

    [Theory]
    [MemberData(nameof(Configs))]
    public void TargetsOnTheInitialPoseGiveItBackTurnedAndMovedWithThem(bool neck, bool shoulders, int spineBones)
    {
        Biped biped = TPose(neck, shoulders, spineBones);
        // Both passes reuse one biped, so the second solve runs after the first has already moved
        // the bones.
        foreach ((floatQ turn, float3 move) in new[] { (floatQ.Identity, new float3(0, 0, 0)), (QuarterTurn, new float3(0.5f, 0.2f, 1)) })
        {
            SetTargets(biped, turn, move);
            biped.Solve();
            foreach (Bone bone in AllBones(biped.Spine.Head))
            {
                // With the quarter turn, the left hand at (-0.85, 1.4, 0) turns to (0, 1.4, 0.85),
                // and the move takes it to (0.5, 1.6, 1.85).
                Near.Equal(turn * bone.InitialPosition + move, bone.Position);
                Near.Equal(turn * bone.InitialRotation, bone.Rotation);
            }
        }
    }

    [Theory]
    [MemberData(nameof(Configs))]
    public void ReachableTargetsAreMetAndTheLimbsBendTheNaturalWay(bool neck, bool shoulders, int spineBones)
    {
        Biped biped = TPose(neck, shoulders, spineBones);
        BipedArm arm = biped.LeftArm;
        BipedLeg leg = biped.RightLeg;
        floatQ tilt = floatQ.LookRotation(new float3(0, -0.3f, 1), Up);
        biped.Spine.TargetHeadPose = Pose(biped.Spine.Head.InitialPosition, tilt);
        // The upper arm sits at x = -0.3, so the target is about 0.29 from it, inside the arm's
        // 0.55 reach, which makes the elbow bend.
        arm.TargetHandPose = Pose(arm.Hand.InitialPosition + new float3(0.3f, 0.1f, 0.1f), QuarterTurn);
        // About 0.51 from the upper leg, inside the leg's 0.8 reach, so the knee must bend.
        leg.TargetFootPose = Pose(leg.Foot.InitialPosition + new float3(0, 0.3f, 0.1f), tilt);

        biped.Solve();
        // The right hand and left foot keep the initial-pose targets set in TPose, so they must
        // stay where they started.
        foreach ((Bone bone, RigidTransform target) in new[] { (biped.Spine.Head, biped.Spine.TargetHeadPose), (arm.Hand, arm.TargetHandPose),
            (biped.RightArm.Hand, biped.RightArm.TargetHandPose), (leg.Foot, leg.TargetFootPose), (biped.LeftLeg.Foot, biped.LeftLeg.TargetFootPose) })
        {
            Near.Equal(target.position, bone.Position);
            Near.Equal(target.rotation, bone.Rotation);
        }
        foreach (Bone bone in AllBones(biped.Spine.Head).Skip(1))
            Assert.Equal(bone.Length, (bone.Position - bone.Parent.Position).Magnitude, 2e-3f);

        // The knee bends forward (+z) and the elbow down, off the line from the limb's root to its end.
        float3 Bend(Bone root, Bone mid, Bone end)
        {
            float3 along = (end.Position - root.Position).Normalized;
            float3 offset = mid.Position - root.Position;
            return offset - along * MathX.Dot(offset, along);
        }
        Assert.True(Bend(leg.UpperLeg, leg.LowerLeg, leg.Foot).z > 0.05f);
        Assert.True(Bend(arm.UpperArm, arm.LowerArm, arm.Hand).y < -0.05f);
    }

    [Theory]
    [MemberData(nameof(Configs))]
    public void AnUnreachableHandTargetStraightensTheArmTowardIt(bool neck, bool shoulders, int spineBones)
    {
        Biped biped = TPose(neck, shoulders, spineBones);
        BipedArm arm = biped.RightArm;
        // Some 2.26 from the right upper arm at (0.3, 1.4, 0), beyond the 0.55 that the 0.3 and
        // 0.25 bones reach together.
        arm.TargetHandPose = Pose(new float3(2, 2.5f, 1), floatQ.Identity);

        biped.Solve();
        float3 toTarget = (arm.TargetHandPose.position - arm.UpperArm.Position).Normalized;
        // A straight arm puts the elbow at the upper arm bone's 0.3 along the line to the target,
        // and the hand at 0.3 + 0.25.
        Near.Equal(arm.UpperArm.Position + toTarget * 0.3f, arm.LowerArm.Position);
        Near.Equal(arm.UpperArm.Position + toTarget * 0.55f, arm.Hand.Position);
    }

    [Theory]
    [MemberData(nameof(Configs))]
    public void AReachableHipsTargetPutsTheHipsThere(bool neck, bool shoulders, int spineBones)
    {
        Biped biped = TPose(neck, shoulders, spineBones);
        Bone hips = biped.Spine.SpineBottom;
        floatQ turn = floatQ.LookRotation(new float3(0.3f, 0, 1), Up);
        // Swung about the head: at the spine's length from it, reachable with one bone or more.
        float3 head = biped.Spine.Head.InitialPosition;
        // A rotation keeps the offset's length, so the hips target stays at the spine's full
        // length from the head.
        floatQ swing = floatQ.LookRotation(new float3(0, 0.2f, 1), new float3(0.1f, 1, 0));
        biped.Spine.TargetHipsPose = Pose(head + swing * (hips.InitialPosition - head), turn);

        biped.Solve();
        // Position is checked with a looser tolerance of 1e-2; rotation keeps the default.
        Near.Equal(biped.Spine.TargetHipsPose.Value.position, hips.Position, 1e-2f);
        Near.Equal(turn, hips.Rotation);

        // The shoulder carries the upper arm: in line with SpineTop in the T-pose, they stay so.
        foreach (BipedArm arm in new[] { biped.LeftArm, biped.RightArm }.Where(arm => arm.Shoulder is not null))
            Near.Equal((arm.Shoulder.Position - biped.Spine.SpineTop.Position).Normalized, (arm.UpperArm.Position - arm.Shoulder.Position).Normalized);
    }
}
