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
}
