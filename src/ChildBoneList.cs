using System.Collections.Generic;

namespace StrikePose;

/// <summary>
/// The child bone indexes of one bone. A struct, so the default element of an array is an empty
/// list; the backing list is created by the first added child.
/// </summary>
public struct ChildBoneList
{
    private List<int> _childBoneIndexes;

    public int ChildBoneCount => _childBoneIndexes?.Count ?? 0;

    public bool IsTerminal => ChildBoneCount == 0;

    /// <summary>
    /// Gets the bone index of the child at the given position in this list.
    /// </summary>
    public int this[int childIndex] => _childBoneIndexes[childIndex];

    public void Clear() => _childBoneIndexes?.Clear();

    public void AddChildBoneIndex(int boneIndex) => (_childBoneIndexes ??= new()).Add(boneIndex);
}
