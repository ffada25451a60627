/*
 * Optional tier and category values, each paired with a flag marking it set.
 */
namespace SeidrEnchanting;

internal sealed class ItemOverride
{
    internal bool HasTier;
    internal ScrollTier Tier;
    internal bool HasCategory;
    internal ItemCategory Category;
}
