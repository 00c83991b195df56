namespace Constella.App;

/// <summary>
/// Pre-release build gates: the release build drops the live/moving-icon mode, the creator
/// flow and the bulk catalogue.
/// </summary>
internal static class Features
{
    /// <summary>
    /// All three flags are false in this build, so anything gated on them stays switched off.
    /// </summary>
    public static readonly bool LiveMode = false;
    public static readonly bool CreatorMode = false;
    public static readonly bool FullCatalog = false;

    /// <summary>The 10 shapes kept for v1 — single source of truth for the picker bar.</summary>
    public static readonly string[] V1Shapes =
        { "ring", "heart-classic", "spiral", "star-5", "sun", "square", "hexagon", "octagon", "crescent", "pine" };
}
