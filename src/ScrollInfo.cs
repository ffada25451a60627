namespace SeidrEnchanting;

/// <summary>
/// Metadata for a scroll item: its tier and whether it is blessed.
/// </summary>
public readonly struct ScrollInfo
{
    public ScrollInfo(ScrollTier tier, bool blessed = false)
    {
        Tier = tier;
        Blessed = blessed;
    }

    public readonly ScrollTier Tier;
    public readonly bool Blessed;
    /// <summary>
    /// Cap is worked out from Tier alone, so blessed and unblessed scrolls of the same tier have
    /// the same cap.
    /// </summary>
    public int Cap => Scrolls.Cap(Tier);

    public override string ToString() =>
        Scrolls.Token(Tier) + (Blessed ? ":blessed" : "");
}
