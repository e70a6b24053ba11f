// Poses a T-posed biped (neck, shoulders, two spine bones) with a hand raised, a foot lifted and
// the whole body turned and moved, then prints each bone's solved position and rotation.
using System;
using Elements.Core;
using StrikePose;

Biped biped = new();
biped.RebuildBones(new BipedConfig { HasNeck = true, HasShoulders = true, SpineBoneCount = 2 });

// T-pose: +y up, facing +z, left at -x, identity rotations.
Place(biped.Spine.Head, 0, 1.7f, 0);
Place(biped.Spine.Neck, 0, 1.55f, 0);
Place(biped.Spine.GetSpineBone(0), 0, 1.4f, 0);
Place(biped.Spine.GetSpineBone(1), 0, 1.0f, 0);
foreach ((BipedArm arm, float side) in new[] { (biped.LeftArm, -1f), (biped.RightArm, 1f) })
{
    Place(arm.Shoulder, 0.15f * side, 1.4f, 0);
    Place(arm.UpperArm, 0.3f * side, 1.4f, 0);
    Place(arm.LowerArm, 0.6f * side, 1.4f, 0);
    Place(arm.Hand, 0.85f * side, 1.4f, 0);
}
foreach ((BipedLeg leg, float side) in new[] { (biped.LeftLeg, -1f), (biped.RightLeg, 1f) })
{
    Place(leg.UpperLeg, 0.1f * side, 0.9f, 0);
    Place(leg.LowerLeg, 0.1f * side, 0.5f, 0);
    Place(leg.Foot, 0.1f * side, 0.1f, 0);
}
biped.RebuildIK();

// The body turns a quarter turn to face +x and moves; the left hand is raised, the right foot lifted.
floatQ turn = floatQ.LookRotation(new float3(1, 0, 0), new float3(0, 1, 0));
float3 move = new(0.5f, 0, 1);
biped.Spine.TargetHeadPose = Target(biped.Spine.Head.InitialPosition);
biped.LeftArm.TargetHandPose = Target(new float3(-0.6f, 1.75f, 0));
biped.RightArm.TargetHandPose = Target(biped.RightArm.Hand.InitialPosition);
biped.LeftLeg.TargetFootPose = Target(biped.LeftLeg.Foot.InitialPosition);
biped.RightLeg.TargetFootPose = Target(new float3(0.1f, 0.35f, 0.15f));
biped.Solve();

foreach (Bone bone in biped.Spine.Head.Chain.Bones)
    Console.WriteLine($"bone {bone.Index,2}: position {bone.Position} rotation {bone.Rotation}");

static void Place(Bone bone, float x, float y, float z)
{
    bone.InitialPosition = new float3(x, y, z);
    bone.InitialRotation = floatQ.Identity;
}

RigidTransform Target(float3 position)
{
    float3 p = turn * position + move;
    floatQ r = turn;
    return new RigidTransform(ref p, ref r);
}
