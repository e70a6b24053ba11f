using System.Collections.Generic;
using Elements.Core;

namespace StrikePose;
/// <summary>
/// Head, optional neck and the spine bones. Spine bones are stored top first: index 0 is nearest
/// the head.
/// </summary>
public class BipedSpine : BipedPart
{
    public RigidTransform TargetHeadPose;
    public RigidTransform? TargetHipsPose = null;

    public RigidTransform InternalTargetHeadPose { get; private set; }
    public RigidTransform? InternalTargetHipsPose { get; internal set; }

    public Bone Head { get; private set; }
    public Bone Neck { get; private set; }

    private List<Bone> _spineBones = new();

	public int SpineBoneCount => _spineBones.Count;

	/// <summary>
	/// Throws if SpineBoneCount is zero.
	/// </summary>
	public Bone SpineTop => _spineBones[0];

	public Bone SpineBottom => _spineBones[_spineBones.Count - 1];

	public Bone GetSpineBone(int index) => _spineBones[index];

	public BipedSpine(Biped biped) : base(biped) { }

	internal void Build(BipedConfig config)
	{
		// The head is added first and has no parent.
		Head = Chain.AddBone();

		if (config.HasNeck)
		{
			Neck = Chain.AddBone();
			Neck.Parent = Head;
		}
		else
		{
			Neck = null;
		}

		// Spine bones
		_spineBones.Clear();
		// The parent is always the bone added just before. The first spine bone therefore hangs
		// from the neck if there is one, otherwise from the head, and each later one hangs from
		// the previous spine bone.
		for (int i = 0; i < config.SpineBoneCount; i++)
		{
			Bone bone = Chain.AddBone();
			bone.Parent = Chain.GetBone(Chain.BoneCount - 2); // Parent is the previously added bone
			_spineBones.Add(bone);
		}
	}

    internal void ComputeInternalTargetPoses()
    {
        InternalTargetHeadPose = Biped.ApplySolveOffset(TargetHeadPose);
        InternalTargetHipsPose = Biped.ApplySolveOffset(TargetHipsPose);
    }
}
