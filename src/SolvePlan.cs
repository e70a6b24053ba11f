using System.Collections.Generic;
using Elements.Core;

namespace StrikePose.SolvePlan;

/// <summary>
/// One step of a chain's linear solve plan.
/// </summary>
public abstract class SolvePhase
{
}

/// <summary>
/// A step that reaches up the chain until stopAtRoot, the sub-base where its reach ends; null for
/// the chain root's own phase.
/// </summary>
public abstract class ForwardSolvePhase : SolvePhase
{
    public SubBaseSolve stopAtRoot;
}

/// <summary>
/// Moves an effector's bone to its target and reaches up from it. A mid point effector has
/// children, which are solved backward after it.
/// </summary>
public class EffectorSolve : ForwardSolvePhase
{
    public int effectorIndex;
    public bool isMidPoint;
}

/// <summary>
/// A branching bone: each sub-phase proposes a position for it, and it settles at their mean.
/// backwardSolves are its child bones whose branches hold no effector.
/// </summary>
public class SubBaseSolve : ForwardSolvePhase
{
    public int rootBoneIndex;
    public List<ForwardSolvePhase> subPhases = new();
    public HashSet<int> backwardSolves = new();

    private float3 _gatheredPosition;
    private float _multiplier;

    public void ComputeMultiplier()
    {
        _multiplier = 1f / subPhases.Count;
    }

    public void GatherPosition(in float3 position)
    {
        _gatheredPosition += position;
    }

    /// <summary>
    /// Writes the mean of the gathered positions and starts the next gathering empty.
    /// </summary>
    public void FinalizeSubBase(ref float3 position)
    {
        position = _gatheredPosition * _multiplier;
        _gatheredPosition = float3.Zero;
    }
}

/// <summary>
/// Places the subtree below a bone from that bone's position.
/// </summary>
public class BackwardSolve : SolvePhase
{
    public int startBoneIndex;
}
