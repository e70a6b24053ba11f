namespace StrikePose;

/// <summary>
/// Base for the body parts; gives each part access to its owning Biped and that Biped's shared
/// chain.
/// </summary>
public abstract class BipedPart
{
    public Biped Biped { get; private set; }

    protected BoneChain Chain => Biped.Chain;

    public BipedPart(Biped biped)
    {
        Biped = biped;
    }

    /// <summary>
    /// Hands an internal target pose to the bone's effector, whose rotation the bone takes at the
    /// end of Biped.Solve.
    /// </summary>
    protected void SetEffectorTarget(Bone bone, in RigidTransform pose)
    {
        Effector effector = Chain.GetEffectorOrAdd(bone);
        effector.TargetPosition = pose.position;
        effector.TargetRotation = pose.rotation;
    }
}
