/*
 * Options read by Biped.RebuildBones to choose which bones get added.
 */
namespace StrikePose;

public class BipedConfig
{
    public bool HasShoulders = false;
    public bool HasNeck = false;

    /// <summary>
    /// At least one is needed, since SpineTop and SpineBottom index the spine list.
    /// </summary>
    public int SpineBoneCount = 1;
}
