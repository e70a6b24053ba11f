using Elements.Core;
using StrikePose.SolvePlan;

namespace StrikePose;

public partial class BoneChain
{
	/// <summary>
	/// Forward reach: going up from the bone, each parent is moved onto the line toward its child,
	/// at the child's length from it. The stop bone is not moved; with -1 the reach goes to the root
	/// and moves it too.
	/// </summary>
	public void SolveForward(int boneIndex, int stopBoneIndex)
	{
		int childIndex = boneIndex;
		while (childIndex != stopBoneIndex)
		{
			int parentIndex = _boneParentIndexes[childIndex];
			if (parentIndex < 0 || parentIndex == stopBoneIndex) return;

			_bonePositions[parentIndex] = ReachToward(childIndex, parentIndex);
			childIndex = parentIndex;
		}
	}

	/// <summary>
	/// Forward reach up to the sub-base's root bone (the chain's root when null), then hands the
	/// sub-base the position the reach proposes for its root.
	/// </summary>
	public void SolveForward(int boneIndex, SubBaseSolve stopAtRoot)
	{
		if (stopAtRoot is null)
		{
			SolveForward(boneIndex, -1);
			return;
		}

		int rootIndex = stopAtRoot.rootBoneIndex;
		SolveForward(boneIndex, rootIndex);

		// The bone that is the root proposes its own position; otherwise its child on the path does.
		if (boneIndex == rootIndex)
		{
			stopAtRoot.GatherPosition(in _bonePositions[boneIndex]);
			return;
		}

		int childIndex = boneIndex;
		while (_boneParentIndexes[childIndex] != rootIndex)
			childIndex = _boneParentIndexes[childIndex];

		stopAtRoot.GatherPosition(ReachToward(childIndex, rootIndex));
	}

	/// <summary>
	/// Where the parent goes: on the line from the child toward it, at the child's length.
	/// </summary>
	private float3 ReachToward(int childIndex, int parentIndex)
	{
		float3 childPosition = _bonePositions[childIndex];
		return childPosition + (_bonePositions[parentIndex] - childPosition).Normalized * _boneLengths[childIndex];
	}

	/// <summary>
	/// Each child goes at its length from the given position, along its current direction, and then
	/// its own children, down the whole subtree.
	/// </summary>
	private void SolveBackwardRecursive(int boneIndex, in float3 position)
	{
		ChildBoneList childBones = _childBones[boneIndex];
		for (int i = 0; i < childBones.ChildBoneCount; i++)
		{
			int childIndex = childBones[i];
			float3 childPosition = position + (_bonePositions[childIndex] - position).Normalized * _boneLengths[childIndex];
			_bonePositions[childIndex] = childPosition;
			SolveBackwardRecursive(childIndex, in childPosition);
		}
	}

	/// <summary>
	/// Initial directions from the initial pose, and the rotation that takes each bone's direction
	/// frame to its initial rotation.
	/// </summary>
	private void ComputeInternalRotations()
	{
		for (int i = 0; i < BoneCount; i++)
		{
			float3 up = ComputeUp(i, _initialBonePositions);

			// The bone's +z axis across it, or its +y axis where +z lies along the bone.
			float3 forward = AcrossBone(_initialBoneRotations[i] * float3.Forward, up);
			if (forward.Magnitude < 1e-3f) forward = AcrossBone(_initialBoneRotations[i] * float3.Up, up);

			_initialBoneUp[i] = up;
			_initialBoneForward[i] = forward.Normalized;
			_initialInternalRotation[i] = floatQ.LookRotation(forward, up).Inverted * _initialBoneRotations[i];
		}
	}

	private static float3 AcrossBone(float3 direction, float3 up) => direction - up * MathX.Dot(direction, up);

	/// <summary>
	/// Bottom-To-Top along the bone: from the mean of its children's positions to it, or, for a bone
	/// without children, from it toward its parent.
	/// </summary>
	private float3 ComputeUp(int boneIndex, float3[] positions)
	{
		ChildBoneList childBones = _childBones[boneIndex];
		if (childBones.IsTerminal)
			return (positions[_boneParentIndexes[boneIndex]] - positions[boneIndex]).Normalized;

		float3 childCenter = float3.Zero;
		for (int i = 0; i < childBones.ChildBoneCount; i++)
			childCenter += positions[childBones[i]];

		return (positions[boneIndex] - childCenter * (1f / childBones.ChildBoneCount)).Normalized;
	}

	/// <summary>
	/// Up from the current positions; Forward is the initial forward turned by the least rotation
	/// that takes the initial up to the current one.
	/// </summary>
	public void ComputeInternalDirections()
	{
		for (int i = 0; i < BoneCount; i++)
		{
			_boneUp[i] = ComputeUp(i, _bonePositions);
			_boneForward[i] = floatQ.FromToRotation(_initialBoneUp[i], _boneUp[i]) * _initialBoneForward[i];
		}
	}

	/// <summary>
	/// Gives each effector's bone the directions that make its rotation the effector's target
	/// rotation.
	/// </summary>
	public void ApplyEffectorRotations()
	{
		foreach (Effector effector in _effectors)
		{
			int boneIndex = effector.TargetBone.Index;
			floatQ frame = effector.TargetRotation * _initialInternalRotation[boneIndex].Inverted;
			_boneForward[boneIndex] = frame * float3.Forward;
			_boneUp[boneIndex] = frame * float3.Up;
		}
	}

	/// <summary>
	/// Rotations from the directions; a pose equal to the initial one gets its initial rotations.
	/// </summary>
	public void ComputeExternalRotations()
	{
		for (int i = 0; i < BoneCount; i++)
			_boneRotations[i] = floatQ.LookRotation(_boneForward[i], _boneUp[i]) * _initialInternalRotation[i];
	}
}
