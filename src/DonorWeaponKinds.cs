using System;

namespace SeidrEnchanting;

// The kinds of weapon a donor effect may be taken from, and where in each one the effect begins: the
// latter measured from the hilt end of the bounds, one being the tip.
internal static class DonorWeaponKinds
{
    // Prefabs that are equipped like weapons but are never taken as donors.
    private static readonly string[] NotWeapons = { "Tankard", "TankardAnniversary", "TankardOdin", "Tankard_dvergr" };

    public static DonorKind KindOf(ItemDrop.ItemData.ItemType type, Skills.SkillType skill, string prefabName)
    {
        // Checked before the item type, since these prefabs carry a weapon type.
        if (Array.IndexOf(NotWeapons, prefabName) >= 0)
        {
            return DonorKind.None;
        }

        switch (type)
        {
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                break;
            default:
                return DonorKind.None;
        }

        // Only TwoHandedWeapon counts as two-handed; TwoHandedWeaponLeft and bows take the
        // one-handed kind.
        bool twoHanded = type == ItemDrop.ItemData.ItemType.TwoHandedWeapon;
        switch (skill)
        {
            case Skills.SkillType.Swords:
                return twoHanded ? DonorKind.Greatsword : DonorKind.Sword;
            case Skills.SkillType.Knives:
                return DonorKind.Knife;
            case Skills.SkillType.Clubs:
                return twoHanded ? DonorKind.Sledge : DonorKind.Mace;
            case Skills.SkillType.Polearms:
                return DonorKind.Atgeir;
            case Skills.SkillType.Spears:
                return DonorKind.Spear;
            case Skills.SkillType.Axes:
                return twoHanded ? DonorKind.Battleaxe : DonorKind.Axe;
            case Skills.SkillType.Bows:
                return DonorKind.Bow;
            case Skills.SkillType.Crossbows:
                return DonorKind.Crossbow;
            // Both magic skills share the staff kind.
            case Skills.SkillType.ElementalMagic:
            case Skills.SkillType.BloodMagic:
                return DonorKind.Staff;
            default:
                return DonorKind.None;
        }
    }

    public static DonorKind KindOf(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null)
        {
            return DonorKind.None;
        }

        // The prefab's name where it is known, else the item's shared name.
        string prefabName = ItemTiers.PrefabName(item) ?? item.m_shared.m_name;
        return KindOf(item.m_shared.m_itemType, item.m_shared.m_skillType, prefabName);
    }

    // The sign of the direction the business end lies in along the model's length: spears run the
    // other way.
    public static int HeadSign(DonorKind kind)
    {
        return kind == DonorKind.Spear ? -1 : 1;
    }

    // How far along its length, from the hilt end, a weapon's attack effect begins, as a fraction of
    // the weapon's length.
    public static double EffectStart(DonorKind kind)
    {
        switch (kind)
        {
            case DonorKind.Sword: return 0.21;
            case DonorKind.Greatsword: return 0.27;
            case DonorKind.Knife: return 0.26;
            case DonorKind.Axe: return 0.58;
            case DonorKind.Battleaxe: return 0.74;
            case DonorKind.Mace: return 0.81;
            case DonorKind.Sledge: return 0.74;
            case DonorKind.Spear: return 0.66;
            case DonorKind.Atgeir: return 0.40;
            case DonorKind.Staff: return 0.55;
            case DonorKind.Crossbow: return 0.69;
            // Kinds with no start, including Bow and None, have the effect start at the hilt end.
            default: return 0.0;
        }
    }

    // The same for the game's own weapons, where the atgeir's effect begins further along.
    public static double GameEffectStart(DonorKind kind)
    {
        return kind == DonorKind.Atgeir ? 0.55 : EffectStart(kind);
    }
}
