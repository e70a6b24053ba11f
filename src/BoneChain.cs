using System;
using System.Collections.Generic;
using System.Linq;
using Elements.Core;
using StrikePose.SolvePlan;

namespace StrikePose;

/// <summary>
/// Represents a chain of bones used for inverse kinematics.
/// </summary>
public partial class BoneChain
{
	/// <summary>
	/// Count of live bones; the arrays may be longer, see BoneCapacity.
	/// </summary>
	public int BoneCount { get; private set; }
	public int BoneCapacity => _bonePositions?.Length ?? 0;

	private List<int> _terminalBoneIndexes = new();

	private List<Effector> _effectors = new();
	/// <summary>
	/// Mirrors _effectors so each bone has at most one effector; both collections must be changed
	/// together.
	/// </summary>
	private Dictionary<Bone, Effector> _effectorsByBone = new();

	private List<SolvePhase> _solvePlan = new();
	private List<int> _rootBoneIndexes = new();

	private Bone[] _bones;
	private float3[] _bonePositions;
	private float3[] _boneForward;
	private float3[] _boneUp;
	private floatQ[] _boneRotations;

	private float3[] _initialBonePositions;
	private floatQ[] _initialBoneRotations;
	private float3[] _initialBoneForward;
	private float3[] _initialBoneUp;
	private floatQ[] _initialInternalRotation;
	private float[] _boneLengths;
	private int[] _boneParentIndexes;
	private ChildBoneList[] _childBones;

	public IEnumerable<Bone> Bones => _bones.Take(BoneCount);
	public Span<float3> Positions => _bonePositions.AsSpan(0, BoneCount);
	public Span<float3> ForwardDirs => _boneForward.AsSpan(0, BoneCount);
	public Span<float3> UpDirs => _boneUp.AsSpan(0, BoneCount);
	public Span<floatQ> Rotations => _boneRotations.AsSpan(0, BoneCount);

	public Span<float3> InitialPositions => _initialBonePositions.AsSpan(0, BoneCount);
	public Span<float3> InitialFowardDirs => _initialBoneForward.AsSpan(0, BoneCount);
	public Span<float3> InitialUpDirs => _initialBoneUp.AsSpan(0, BoneCount);
	public Span<floatQ> InitialRotations => _initialBoneRotations.AsSpan(0, BoneCount);

	public Span<float> BoneLengths => _boneLengths.AsSpan(0, BoneCount);
	public Span<int> ParentIndexes => _boneParentIndexes.AsSpan(0, BoneCount);


	public int TerminalBoneCount => _terminalBoneIndexes.Count;
	public IReadOnlyList<int> TerminalBoneIndexes => _terminalBoneIndexes;

	/// <summary>
	/// Clears the current bone and effector limits. After calling, Both Bones and Effectors are empty.
	/// </summary>
	public void Clear()
	{
		// Invalidate all existing bones first.
		for (int i = 0; i < BoneCount; i++)
		{
			// Bones are invalidated before the count resets so stale handles throw instead of
			// reading reused slots.
			_bones[i].Remove();
		}

		// Clear all
		BoneCount = 0;
		_effectors.Clear();
		_effectorsByBone.Clear();
		_terminalBoneIndexes.Clear();
	}

	/// <summary>
	/// Gets the bone at the specified index
	/// </summary>
	public Bone GetBone(int index)
	{
		if (index < 0 || index >= BoneCount) throw new ArgumentOutOfRangeException(nameof(index));
		return _bones[index];
	}

	/// <summary>
	/// Adds a new, default bone to the chain.
	/// </summary>
	public Bone AddBone()
	{
		SetBoneCount(BoneCount + 1, false);
		return _bones[BoneCount - 1]; // Get the newly-added bone
	}

	/// <summary>
	/// Removes the last bone that was added to the chain. Throws if <see cref="BoneCount"/> is zero.
	/// </summary>
	public void RemoveLastBone()
	{
		RemoveBoneAt(BoneCount - 1);
	}

	/// <summary>
	/// Removes the bone at the specified index
	/// </summary>
	public void RemoveBoneAt(int index)
	{
		RemoveBone(_bones[index]);
	}

	/// <summary>
	/// Removes the bone at the specified bone.
	/// </summary>
	public void RemoveBone(Bone bone)
	{
		// The effector is dropped first so no effector is left pointing at a removed bone.
		CheckBoneArgument(bone);
		RemoveEffectorForBone(bone);

		// Removal swaps the last bone into the freed slot, so the indexes of other bones may
		// change.
		BoneCount--;

		// If the removed bone is not the last one, we
		// have to shift. The last bone becomes the new
		// removed one.
		if (bone.Index != BoneCount)
		{
			// Remove data from current index
			RemoveBoneData(bone.Index);

			// Change the index of the removed bone to be that of the bone that's going to be shifted.
			_bones[bone.Index].Index = bone.Index;
		}

		// Remove removed bone
		bone.Remove();
	}

	/// <summary>
	/// Sets the number of bones in the chain.
	/// Removes bones or creates new, default bones to achieve this count.
	/// </summary>
	/// <param name="exactSize">If true, the underlying buffer will have exactly <paramref name="count"/> elements.
	/// If false, the underlying buffer will have AT LEAST (but potentially more than) <paramref name="count"/> elements.</param>
	public void SetBoneCount(int count, bool exactSize = true)
	{
		// Remove trimmed bones, with their effectors, before the buffers shrink
		while (BoneCount > count) RemoveLastBone();

		// Increase capacity
		if (exactSize)
		{
			if (BoneCapacity != count) SetBoneCapacity(count, true);
		}
		else
		{
			// Grows geometrically to keep repeated AddBone cheap: with capacity 4, adding a fifth
			// bone grows it to 8.
			if (count > BoneCapacity) SetBoneCapacity(MathX.Max(count, BoneCapacity * 2), true);
		}

		// Add new, default bones
		for (int i = BoneCount; i < count; i++)
		{
			// New bones start as roots.
			_boneParentIndexes[i] = -1;
			_bones[i] = new Bone(this, i);
		}

		// Update count
		BoneCount = count;
	}

	/// <summary>
	/// Gets the number of child bones for the bone at the given index.
	/// </summary>
	/// <param name="boneIndex">The index of the bone to query.</param>
	/// <exception cref="ArgumentOutOfRangeException">Thrown if <paramref name="boneIndex"/> is out of bounds.</exception>
	public int GetChildBoneCount(int boneIndex)
	{
		if (boneIndex < 0 || boneIndex >= BoneCount) throw new ArgumentOutOfRangeException(nameof(boneIndex));
		return _childBones[boneIndex].ChildBoneCount;
	}

	/// <summary>
	/// Gets the index of a child bone for the bone at the given index.
	/// </summary>
	/// <param name="boneIndex">The index of the parent bone.</param>
	/// <param name="childIndex">The index of the child bone relative to the parent.</param>
	/// <exception cref="ArgumentOutOfRangeException">Thrown if <paramref name="boneIndex"/> is out of bounds.</exception>
	public int GetChildIndex(int boneIndex, int childIndex)
	{
		if (boneIndex < 0 || boneIndex >= BoneCount) throw new ArgumentOutOfRangeException(nameof(boneIndex));
		return _childBones[boneIndex][childIndex];
	}

	internal void CheckBoneArgument(Bone bone)
	{
		if (bone is null) { throw new ArgumentNullException("Bone cannot be null"); }
		if (bone.Chain != this) throw new ArgumentException("Bone doesn't belong to this chain");
	}

	/// <summary>
	/// Gets the number of Effectors that this bone chain has.
	/// </summary>
	public int EffectorCount => _effectors.Count;

	/// <summary>
	/// Adds an Effector for the given bone.
	/// If an Effector is already added for the given bone, an <see cref="InvalidOperationException"/> will be thrown.
	/// </summary>
	/// <param name="targetBone"></param>
	public Effector AddEffector(Bone targetBone)
	{
		CheckBoneArgument(targetBone);

		if (_effectorsByBone.ContainsKey(targetBone))
			throw new InvalidOperationException("Bone already has an effector");

		Effector effector = new Effector(targetBone);
		_effectors.Add(effector);
		_effectorsByBone.Add(targetBone, effector);
		return effector;
	}

	/// <summary>
	/// Tries to get the <see cref="Effector"/> for the given bone.
	/// If no effector has been added, returns <see langword="null"/>
	/// </summary>
	/// <param name="targetBone"></param>
	public Effector TryGetEffector(Bone targetBone)
	{
		if (_effectorsByBone.TryGetValue(targetBone, out Effector effector))
			return effector;
		return null;
	}

	/// <summary>
	/// Gets or adds an <see cref="Effector"/> for the given bone.
	/// </summary>
	public Effector GetEffectorOrAdd(Bone targetBone)
	{
		return TryGetEffector(targetBone) ?? AddEffector(targetBone);
	}

	/// <summary>
	/// Removes an effector associated with the given target bone.
	/// </summary>
	/// <param name="targetBone"></param>
	public bool RemoveEffectorForBone(Bone targetBone)
	{
		var effector = TryGetEffector(targetBone);
		if (effector is null) return false; // No such effector to remove

		return RemoveEffector(effector);
	}

	/// <summary>
	/// Removes the given effector from this bone chain.
	/// </summary>
	public bool RemoveEffector(Effector effector)
	{
		if (effector is null) { throw new ArgumentNullException(nameof(effector)); }
		if (effector.Chain != this) { throw new ArgumentException("Effector belongs to a different chain"); }

		var result = _effectors.Remove(effector);
		if (result)
		{
			_effectorsByBone.Remove(effector.TargetBone);
		}

		return result;
	}

	/// <summary>
	/// Rebuilds the IK, hierachy, and solve plan for this chain
	/// </summary>
	public void Rebuild()
	{
		RebuildHierarchy();
		RecomputeLengths();
		ComputeRootBones();
		ComputeInternalRotations();
		RebuildSolvePlan();
	}

	private void RebuildHierarchy()
	{
		// Reset all bone metadata
		for (int i = 0; i < BoneCount; i++)
		{
			// Child lists are rebuilt from scratch using ParentIndex as the single source of
			// truth.
			_childBones[i].Clear();
		}

		// Reset terminal bones
		_terminalBoneIndexes.Clear();

		// Populate parent/child relationships and terminal points
		if (_boneParentIndexes[0] >= 0) throw new Exception("Root bone cannot have a parent!");
		// Bone 0 is treated as the root; every other bone needs a valid parent index within the
		// chain.
		for (int boneIndex = 1; boneIndex < BoneCount; boneIndex++)
		{
			int parentIndex = _boneParentIndexes[boneIndex];

			if (parentIndex < 0 || parentIndex >= BoneCount)
				throw new Exception($"Bone [{boneIndex}] has invalid parent. ParentIndex: {parentIndex}");

			if (parentIndex == boneIndex)
				throw new Exception($"Bone [{boneIndex}] has itself as a parent");

			_childBones[parentIndex].AddChildBoneIndex(boneIndex);
		}

		// Terminal bones, those with no children, are the starting points for the length pass.
		for (int boneIndex = 0; boneIndex < BoneCount; boneIndex++)
		{
			if (_childBones[boneIndex].IsTerminal)
				_terminalBoneIndexes.Add(boneIndex);
		}
	}

	/// <summary>
	/// -1 marks lengths not yet computed. Each terminal walks toward the root and stops at the
	/// first parent already computed, so shared ancestors are visited once.
	/// </summary>
	public void RecomputeLengths()
	{
		// Reset to invalid values
		BoneLengths.Fill(-1);

		foreach (int terminalIndex in _terminalBoneIndexes)
		{
			ComputeBoneLengthRecursive(terminalIndex);
		}
	}

	private void ComputeBoneLengthRecursive(int boneIndex)
	{
		if (boneIndex == 0)
		{
			_boneLengths[0] = 0; // Root has a length of 0
			return;
		}

		int parentIndex = _boneParentIndexes[boneIndex];
		float3 boneInitPos = _initialBonePositions[boneIndex];
		float3 parentInitPos = _initialBonePositions[parentIndex];
		// Length is the distance between initial positions. For example, a bone at (0,1,0) whose
		// parent is at (0,0,0) has length 1.
		_boneLengths[boneIndex] = MathX.Distance(ref boneInitPos, ref parentInitPos); // Set length of current bone

		// If parent length hasn't been computed yet, keep going
		if (_boneLengths[parentIndex] < 0)
			ComputeBoneLengthRecursive(parentIndex);
	}

	/// <summary>
	/// Effectors must be sorted so effectors of one subtree are contiguous; the recursive build
	/// consumes them in that order.
	/// </summary>
	public void RebuildSolvePlan()
	{
		// Ensure all effectors are sorted
		_effectors.Sort();

		// Construct the solve plan
		SubBaseSolve rootPhase = new()
		{
			rootBoneIndex = 0,
		};

		int effectorIndex = 0;
		BuildSubBasesRecursive(rootPhase, ref effectorIndex);
		// Every effector must be reachable from bone 0. A leftover effector means some bones hang
		// from another root.
		if (effectorIndex != EffectorCount)
			throw new Exception("Failed to process all effectors when processing from the root of the chain. Are there orphaned bones?");

		// Flattern plan to linear list
		_solvePlan.Clear();
		BuildLinearSolvePlan(rootPhase);
	}

	private void ComputeRootBones()
	{
		_rootBoneIndexes.Clear();
		for (int i = 0; i < BoneCount; i++)
		{
			if (_boneParentIndexes[i] < 0)
				_rootBoneIndexes.Add(i);
		}
	}

	/// <summary>
	/// Post-order flattening: child phases come first, then the sub-base that joins them, then
	/// backward solves for branches without effectors.
	/// </summary>
	private void BuildLinearSolvePlan(SolvePhase phase)
	{
		switch (phase)
		{
			case SubBaseSolve subBase:
				{
					foreach (SolvePhase subPhase in subBase.subPhases)
						BuildLinearSolvePlan(subPhase);

					subBase.ComputeMultiplier();
					_solvePlan.Add(subBase);
					foreach (int backwardSolveBone in subBase.backwardSolves)
						_solvePlan.Add(new BackwardSolve { startBoneIndex = backwardSolveBone });
					break;
				}

			case EffectorSolve effectorLeaf:
				{
					_solvePlan.Add(effectorLeaf);
					break;
				}

			default:
				throw new NotImplementedException($"SolvePhase not implemented: {phase}");
		}
	}

	/// <summary>
	/// Walks from the effector's bone up to the given root. Any branching bone on the way becomes
	/// its own sub-base that first gathers its other branches recursively.
	/// </summary>
	private void BuildEffectorSolveRecursive(ref int effectorIndex, SubBaseSolve root)
	{
		// Create Effector node

		EffectorSolve effectorNode = new EffectorSolve()
		{
			effectorIndex = effectorIndex,
		};

		int currentBoneIndex = _effectors[effectorIndex].TargetBone.Index;
		ChildBoneList childBones = _childBones[currentBoneIndex];
		// An effector on a bone that still has children needs a backward pass after it is placed.
		effectorNode.isMidPoint = childBones.ChildBoneCount > 0;
		effectorIndex += 1;

		// Populate path from effector to subtree root
		int? childIndex = null;
		int currentNodeIndex = currentBoneIndex;
		ForwardSolvePhase currentNode = effectorNode;

		while (currentNodeIndex != root.rootBoneIndex)
		{
			// Bones on an effector's path are solved by the forward pass, so they need no separate
			// backward solve.
			root.backwardSolves.Remove(currentNodeIndex);

			childBones = _childBones[currentNodeIndex];

			// If this is a a mid point, we need to create a sub phase for all child paths
			if (childBones.ChildBoneCount > 1)
			{
				// Create new SubBase that connects childNode to currentNode
				SubBaseSolve subBase = new SubBaseSolve() { rootBoneIndex = currentNodeIndex };
				currentNode.stopAtRoot = subBase;
				subBase.subPhases.Add(currentNode);
				currentNode = subBase;

				// Then recursively build all child SubBase and Effectors
				BuildSubBasesRecursive(subBase, ref effectorIndex, childIndex);
			}

			childIndex = currentNodeIndex;
			currentNodeIndex = _boneParentIndexes[currentNodeIndex];
		}

		currentNode.stopAtRoot = root;
		root.subPhases.Add(currentNode);
	}

	/// <summary>
	/// The child already on the path being built is skipped, so it is not scheduled twice.
	/// </summary>
	private void BuildSubBasesRecursive(SubBaseSolve root, ref int effectorIndex, int? alreadySolvedChildBoneIndex = default)
	{
		ChildBoneList currChildBones = _childBones[root.rootBoneIndex];

		// Starting at this root, add ALL child bones to the list of potential bone positions that need backward solves.
		for (int i = 0; i < currChildBones.ChildBoneCount; i++)
		{
			int childBoneIndex = currChildBones[i];
			if (alreadySolvedChildBoneIndex == childBoneIndex) continue;
			root.backwardSolves.Add(childBoneIndex);
		}

		// All effectors are sorted and grouped by subtree relationship.
		// While the effector's target bone is a descentant of this root, we process it as a chain link.
		while (effectorIndex < EffectorCount)
		{
			int currentBoneIndex = _effectors[effectorIndex].TargetBone.Index;

			// As soon as we find an effector that ISN'T a descendant of this root
			// This is the start of a new subtree and we return
			if (!IsBoneDescendantOf(currentBoneIndex, root.rootBoneIndex)) break;

			// Either create a leaf node or, if effector is a child of this one, convert
			// to an internal node and recursively descent into the tree
			BuildEffectorSolveRecursive(ref effectorIndex, root);
		}

		// Remove any backward solve bones with effectors.
		// All remaining bones need backward solves
		int minEffectorIndex = effectorIndex;
		// Only effectors not yet consumed count here, because consumed ones have already removed
		// their paths.
		root.backwardSolves.RemoveWhere((boneIndex) => HasAnyEffectors(boneIndex, minEffectorIndex));
	}

	/// <summary>
	/// A bone counts as its own descendant.
	/// </summary>
	private bool IsBoneDescendantOf(int boneIndex, int parentBoneIndex)
	{
		do
		{
			if (boneIndex == parentBoneIndex) return true;
			boneIndex = _boneParentIndexes[boneIndex];
		} while (boneIndex >= 0);

		return false;
	}

	private bool HasAnyEffectors(int rootBoneIndex, int minEffectorIndex)
	{

		// If the bone has an Effector with an index >= the given minimum, then we don't
		// need to perform a backward solve if this bone is encountered
		if (_effectorsByBone.TryGetValue(_bones[rootBoneIndex], out Effector effector) && _effectors.IndexOf(effector) >= minEffectorIndex)
		{
			return true;
		}

		ChildBoneList currChildBones = _childBones[rootBoneIndex];
		for (int i = 0; i < currChildBones.ChildBoneCount; i++)
		{
			if (HasAnyEffectors(currChildBones[i], minEffectorIndex)) return true;
		}

		return false;
	}

	private void SetBoneCapacity(int count, bool exactSize = true)
	{
		if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));

		EnsureCapacity(ref _bones, count, exactSize, true);
		EnsureCapacity(ref _bonePositions, count, exactSize, true);
		EnsureCapacity(ref _boneForward, count, exactSize, true);
		EnsureCapacity(ref _boneUp, count, exactSize, true);
		EnsureCapacity(ref _boneRotations, count, exactSize, true);
		EnsureCapacity(ref _initialBonePositions, count, exactSize, true);
		EnsureCapacity(ref _initialBoneRotations, count, exactSize, true);
		EnsureCapacity(ref _initialBoneForward, count, exactSize, true);
		EnsureCapacity(ref _initialBoneUp, count, exactSize, true);
		EnsureCapacity(ref _initialInternalRotation, count, exactSize, true);
		EnsureCapacity(ref _boneLengths, count, exactSize, true);
		EnsureCapacity(ref _boneParentIndexes, count, exactSize, true);
		EnsureCapacity(ref _childBones, count, exactSize, true);
	}

	private void RemoveBoneData(int removedIndex)
	{
		RemoveElement(_bones, removedIndex);
		RemoveElement(_bonePositions, removedIndex);
		RemoveElement(_boneForward, removedIndex);
		RemoveElement(_boneUp, removedIndex);
		RemoveElement(_boneRotations, removedIndex);
		RemoveElement(_initialBonePositions, removedIndex);
		RemoveElement(_initialBoneRotations, removedIndex);
		RemoveElement(_initialBoneForward, removedIndex);
		RemoveElement(_initialBoneUp, removedIndex);
		RemoveElement(_initialInternalRotation, removedIndex);
		RemoveElement(_boneLengths, removedIndex);
		RemoveElement(_boneParentIndexes, removedIndex);
		RemoveElement(_childBones, removedIndex);
	}

	private void RemoveElement<T>(T[] array, int removedIndex)
	{
		// BoneCount has already been decremented, so this index is the old last slot.
		array[removedIndex] = array[BoneCount]; // Copy last element to new element
		array[BoneCount] = default(T); // Clear last elment
	}

	/// <summary>
	/// With exactSize false the array only grows; with exactSize true it is resized to exactly the
	/// requested size. Existing elements that fit are copied when preserveData is set.
	/// </summary>
	private void EnsureCapacity<T>(ref T[] array, int capacity, bool exactSize, bool preserveData)
	{
		int length = array?.Length ?? 0;

		// Size is correct
		if (exactSize && length == capacity) return;

		// Larger than we need
		if (!exactSize && length >= capacity) return;

		// Need an array of the requested size
		T[] oldArr = array;
		array = new T[capacity];
		if (preserveData && oldArr != null)
		{
			Array.Copy(oldArr, array, Math.Min(oldArr.Length, capacity));
		}
	}

	/// <summary>
	/// Copies only the live range; lengths, parents and the solve plan are unchanged.
	/// </summary>
	public void ResetToInitialPose()
	{
		InitialPositions.CopyTo(Positions);
		InitialFowardDirs.CopyTo(ForwardDirs);
		InitialUpDirs.CopyTo(UpDirs);
		InitialRotations.CopyTo(Rotations);
	}

	/// <summary>
	/// Solves the IK chain.
	/// [1] Performs fast forward reaching
	/// [2] Constrains roots
	/// [3] Performs backward solve
	/// </summary>
	/// <param name="maxIterations">Maximum number of iterations to perform</param>
	public void Solve(int maxIterations)
	{
		for (int i = 0; i < maxIterations; i++)
		{
			FullSolvePass();
		}
	}

	/// <summary>
	/// Forward reaching moves root bones, so they are pinned back to their initial pose before the
	/// backward pass rebuilds the chains from them.
	/// </summary>
	public void FullSolvePass()
	{
		// Forward reaching pass
		SolveForward();

		// Constraint the root bone back to origin
		foreach (int rootBoneIndex in _rootBoneIndexes)
		{
			_bonePositions[rootBoneIndex] = _initialBonePositions[rootBoneIndex];
			_boneRotations[rootBoneIndex] = _initialBoneRotations[rootBoneIndex];
		}

		// Backward solve
		foreach (int rootBoneIndex in _rootBoneIndexes)
		{
			SolveBackward(rootBoneIndex);
		}
	}

	public void SolveForward()
	{
		foreach (SolvePhase phase in _solvePlan)
		{
			switch (phase)
			{
				case EffectorSolve effectorLeaf:
					SolveForward(effectorLeaf);
					break;

				case SubBaseSolve subBase:
					SolveForward(subBase);
					break;

				case BackwardSolve backwardSolve:
					SolveBackward(backwardSolve.startBoneIndex);
					break;

				default:
					throw new NotImplementedException($"Unsupported phase type: {phase}");
			}
		}
	}

	public void SolveForward(EffectorSolve effectorPhase)
	{
		// Move tip to target Effector position
		Effector effector = _effectors[effectorPhase.effectorIndex];
		int boneIndex = effector.TargetBone.Index;
		// The tip snaps exactly to the target; the forward reach then pulls its ancestors toward
		// it.
		_bonePositions[boneIndex] = effector.TargetPosition;
		_boneRotations[boneIndex] = effector.TargetRotation;

		// Forward reach until the SubBase boundary (or effector's root if no boundary)
		SolveForward(boneIndex, effectorPhase.stopAtRoot);

		// Backward solve this effector if it's a child
		if (effectorPhase.isMidPoint)
			SolveBackward(boneIndex);
	}

	public void SolveForward(SubBaseSolve subBasePhase)
	{
		// The sub-base root is settled from what its child phases gathered before reaching further
		// up.
		subBasePhase.FinalizeSubBase(ref _bonePositions[subBasePhase.rootBoneIndex]);
		SolveForward(subBasePhase.rootBoneIndex, subBasePhase.stopAtRoot);
	}

	/// <summary>
	/// Solves IK for the given bone and all preceding bones
	/// </summary>
	/// <param name="fromBone"></param>
	public void SolveForward(Bone fromBone, Bone stopAtBone = null)
	{
		CheckBoneArgument(fromBone);
		if (stopAtBone is not null) CheckBoneArgument(stopAtBone);

		// -1 means no stop bone, so the reach continues to a root.
		SolveForward(fromBone.Index, stopAtBone?.Index ?? -1);
	}

	public void SolveBackward(Bone bone)
	{
		CheckBoneArgument(bone);
		SolveBackward(bone.Index);
	}

	public void SolveBackward(int startBoneIndex)
	{
		if (startBoneIndex < 0 || startBoneIndex >= BoneCount)
			throw new ArgumentOutOfRangeException(nameof(startBoneIndex));

		// Copied so the recursion starts from a fixed anchor even while it writes into the
		// position array.
		float3 rootPos = _bonePositions[startBoneIndex];
		SolveBackwardRecursive(startBoneIndex, in rootPos);
	}
}
