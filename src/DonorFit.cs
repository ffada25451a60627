/*
 * Maps positions and directions from a donor weapon mesh onto a target weapon mesh, and picks
 * which donor prefabs and visual look to use. DonorFrame builds a frame (length, wide side, third
 * axis) from mesh axes and projects corners onto it to get per-axis extents. DonorFit pairs a
 * donor frame with a target frame, maps points by their fraction along each axis, with the length
 * axis split at each weapon's effect start, and carries directions between the frames.
 * DonorWeaponKinds sorts items into a DonorKind and supplies the head sign and effect-start
 * fractions those frames need. DonorLooks picks a look from affixes or elemental bonuses and lists
 * donor prefab names and tuning factors for that look.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeidrEnchanting {
    /// <summary>
    /// Immutable double-precision 3-vector used for the frame math, kept apart from Unity's float
    /// Vector3.
    /// </summary>
    internal readonly struct DonorV3 {
        public readonly double X, Y, Z;
        public DonorV3(double x, double y, double z) { X = x; Y = y; Z = z; }

        /// <summary>
        /// Axis 0 gives X, 1 gives Y, and any other value gives Z.
        /// </summary>
        public double this[int axis] {
            get { return axis == 0 ? X : (axis == 1 ? Y : Z); }
        }
        public double Length { get { return Math.Sqrt(X * X + Y * Y + Z * Z); } }

        public static DonorV3 operator +(DonorV3 a, DonorV3 b) { return new DonorV3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        /// <summary>
        /// Only scalar-times-vector is defined, so the code negates a vector by writing -1.0 * v.
        /// </summary>
        public static DonorV3 operator *(double s, DonorV3 v) { return new DonorV3(s * v.X, s * v.Y, s * v.Z); }

        public static double Dot(DonorV3 a, DonorV3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        /// <summary>
        /// Builds a unit vector on one axis scaled by sign, e.g. Axis(1, -1) is (0, -1, 0).
        /// </summary>
        public static DonorV3 Axis(int axis, int sign) {
            return new DonorV3(axis == 0 ? sign : 0, axis == 1 ? sign : 0, axis == 2 ? sign : 0);
        }
        public static DonorV3 Cross(DonorV3 a, DonorV3 b) {
            return new DonorV3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        /// <summary>
        /// A vector shorter than 1e-12 is returned as it is, so a zero vector never produces NaN
        /// from dividing by its length.
        /// </summary>
        public DonorV3 Normalized() {
            double l = Length;
            return l < 1e-12 ? this : (1.0 / l) * this;
        }

        /// <summary>Координата компоненты с наибольшим модулем — держит знак осей стабильным.</summary>
        public double Largest() {
            // Ties go to X first, then to Y over Z; e.g. (0.5, -0.7, 0.7) returns Y = -0.7,
            // because |Y| >= |Z|.
            if (Math.Abs(X) >= Math.Abs(Y) && Math.Abs(X) >= Math.Abs(Z)) {
                return X;
            }
            return Math.Abs(Y) >= Math.Abs(Z) ? Y : Z;
        }
    }

    internal readonly struct DonorBox {
        public readonly DonorV3 Min;
        public readonly DonorV3 Max;
        public DonorBox(DonorV3 min, DonorV3 max) { Min = min; Max = max; }
        /// <summary>
        /// Max minus Min on one axis, with 0, 1 or any other index read through the DonorV3
        /// indexer.
        /// </summary>
        public double Size(int axis) { return Max[axis] - Min[axis]; }
    }

    /// <summary>
    /// Frame whose axes come from a mesh's own axes, with Min and Max holding the extents of the
    /// given corners projected onto each axis.
    /// </summary>
    internal sealed class DonorFrame {
        private const double Tiny = 1e-6;

        /// <summary>Оси: [длина, большая поперечная, малая].</summary>
        public readonly DonorV3[] Axes = new DonorV3[3];
        public readonly double[] Min = new double[3];
        public readonly double[] Max = new double[3];

        /// <param name="headSign">+1: вершина на положительной стороне длины; -1 — наоборот (копьё).</param>
        public DonorFrame(DonorV3[] meshAxes, double[] meshSizes, int headSign,
            IEnumerable<DonorV3> corners) {
            // The indices are sorted by mesh size, largest first, with ties going to the lower
            // index, so the longest axis becomes the length and the next becomes the side; sizes
            // {0.2, 1.5, 0.2} give order {1, 0, 2}.
            int[] order = new int[3];
            for (int i = 0; i < 3; i++) {
                order[i] = i;
            }
            Array.Sort(order, (a, b) => {
                int r = meshSizes[b].CompareTo(meshSizes[a]);
                return r != 0 ? r : a.CompareTo(b);
            });

            DonorV3 length = meshAxes[order[0]].Normalized();
            DonorV3 side = meshAxes[order[1]].Normalized();

            // The Z component decides the forward sign when its magnitude is at least 0.1,
            // otherwise the largest component does. Length is flipped when that sign disagrees
            // with headSign; e.g. length (0, 0.02, -0.9) with headSign 1 has forward -0.9, so it
            // becomes (0, -0.02, 0.9).
            double forward = Math.Abs(length.Z) >= 0.1 ? length.Z : length.Largest();
            if ((forward < 0.0) != (headSign < 0)) {
                length = -1.0 * length;
            }
            // The side is flipped so that its largest component is non-negative, which makes the
            // frame independent of the sign the mesh gave that axis.
            if (side.Largest() < 0) {
                side = -1.0 * side;
            }

            Axes[0] = length;
            Axes[1] = side;
            // The cross product makes the third axis right-handed with length and side; it is unit
            // length only if those two are perpendicular.
            Axes[2] = DonorV3.Cross(length, side);

            // The extents start at opposite extremes so that the first corner sets both. With no
            // corners, Size becomes negative infinity, which Fraction treats as a degenerate axis.
            for (int axis = 0; axis < 3; axis++) {
                Min[axis] = double.MaxValue;
                Max[axis] = double.MinValue;
            }
            foreach (DonorV3 corner in corners) {
                for (int axis = 0; axis < 3; axis++) {
                    double t = DonorV3.Dot(corner, Axes[axis]);
                    if (t < Min[axis]) {
                        Min[axis] = t;
                    }
                    if (t > Max[axis]) {
                        Max[axis] = t;
                    }
                }
            }
        }

        public double Size(int k) { return Max[k] - Min[k]; }
        public DonorV3 Unit(int k) { return Axes[k]; }

        /// <summary>Доля вдоль оси; вырожденная ось бежит через середину.</summary>
        public double Fraction(DonorV3 p, int k) {
            // Fraction is 0 at Min and 1 at Max, and goes outside [0, 1] for points beyond the
            // extents; for Min 0.2, Max 1.2 and a projection of 0.7 it returns 0.5.
            double span = Size(k);
            return span < Tiny ? 0.5 : (DonorV3.Dot(p, Axes[k]) - Min[k]) / span;
        }

        /// <summary>
        /// Inverse of Fraction: a fraction of 0.5 on the span [0.2, 1.2] gives 0.7.
        /// </summary>
        public double Coordinate(int k, double fraction) { return Min[k] + fraction * Size(k); }
    }

    /// <summary>
    /// Pairs a donor frame with a target frame and derives the clamped stretch and rate factors
    /// from their sizes and effect-start fractions.
    /// </summary>
    internal sealed class DonorFit {
        private const double Tiny = 1e-6;

        /// <summary>
        /// The clamp ranges bound length stretch to 0.25-4 and side stretch and rates to 0.5-2.
        /// MaxRings caps RingFractions, and LeanDegrees is the angle threshold used by Leans.
        /// </summary>
        public const double MinLengthStretch = 0.25;
        public const double MaxLengthStretch = 4.0;
        public const double MinSideStretch = 0.5;
        public const double MaxSideStretch = 2.0;
        public const double MinRate = 0.5;
        public const double MaxRate = 2.0;
        public const int MaxRings = 10;
        public const double LeanDegrees = 1.0;

        public readonly DonorFrame Donor;
        public readonly DonorFrame Target;
        /// <summary>
        /// These are fractions along each frame's length axis, measured from Min, at which the
        /// effect zone begins.
        /// </summary>
        private readonly double m_donorStart;
        private readonly double m_targetStart;
        public readonly double RateFactor;
        public readonly double TraceRateFactor;
        /// <summary>
        /// Per-axis stretch used only by EmitterStretch, with index 0 for length and 1-2 for the
        /// cross axes.
        /// </summary>
        private readonly double[] m_stretch = new double[3];

        public double TargetStart { get { return m_targetStart; } }

        public DonorFit(DonorFrame donor, DonorFrame target, double donorStart, double targetStart) {
            Donor = donor;
            Target = target;
            m_donorStart = donorStart;
            m_targetStart = targetStart;

            // The effect-zone ratio feeds two clamps with different ranges. With donor size 1.0
            // and start 0.21 (0.79 long), and target size 1.6 and start 0.27 (1.168 long), both
            // the length stretch and RateFactor come out at about 1.478.
            double businessEnd = BusinessEndRatio();
            m_stretch[0] = Clamp(businessEnd, MinLengthStretch, MaxLengthStretch);
            for (int k = 1; k < 3; k++) {
                m_stretch[k] = Clamp(Ratio(k), MinSideStretch, MaxSideStretch);
            }
            RateFactor = Clamp(businessEnd, MinRate, MaxRate);

            // This compares the whole target length with the donor's effect zone: in the same
            // example 1.6 / 0.79 = 2.03, which is clamped to 2.0.
            double donorTrace = (1.0 - donorStart) * donor.Size(0);
            TraceRateFactor = donorTrace < Tiny ? 1.0 : Clamp(target.Size(0) / donorTrace, MinRate, MaxRate);
        }

        private double Ratio(int k) {
            double span = Donor.Size(k);
            // A degenerate donor axis gives ratio 1, so that axis is neither stretched nor divided
            // by zero.
            return span < Tiny ? 1.0 : Target.Size(k) / span;
        }

        private double BusinessEndRatio() {
            double donorEnd = (1.0 - m_donorStart) * Donor.Size(0);
            return donorEnd < Tiny ? 1.0 : (1.0 - m_targetStart) * Target.Size(0) / donorEnd;
        }

        /// <summary>
        /// A piecewise linear map from [0, donorStart) onto [0, targetStart) and from [donorStart,
        /// 1] onto [targetStart, 1]. With donorStart 0.2 and targetStart 0.4, f = 0.1 gives 0.2 and
        /// f = 0.6 gives 0.4 + 0.4 * 0.4 / 0.8 = 0.6. Values above 1 are extrapolated.
        /// </summary>
        private double MapLength(double f) {
            if (f < m_donorStart && m_donorStart > Tiny) {
                return f * m_targetStart / m_donorStart;
            }
            double rest = 1.0 - m_donorStart;
            // When donorStart is almost 1, the zone after it has no width, so the fraction is
            // returned unchanged.
            return rest < Tiny ? f : m_targetStart + (f - m_donorStart) * (1.0 - m_targetStart) / rest;
        }

        private static double Clamp(double v, double min, double max) {
            if (v < min) {
                return min;
            }
            return v > max ? max : v;
        }

        public static double Drift(bool firedAlongAxis, double startSpeed, double velocityAlongAxis,
            double radial, double lifetime) {
            // The start speed counts only for particles fired along the axis; a negative radial
            // term can pull the sum below zero, which is clamped to 0. For startSpeed 2,
            // along-axis velocity 0.5, radial 0 and lifetime 1.2 the drift is 3.0.
            double speed = (firedAlongAxis ? Math.Abs(startSpeed) : 0.0) + Math.Abs(velocityAlongAxis) + radial;
            return Math.Max(0.0, speed) * lifetime;
        }

        public static List<double> RingFractions(double length, double drift = 0.0, double spacing = 0.4,
            double from = 0.08, double to = 0.95) {
            // The upper end is pulled in by drift/length so that particles drifting toward the tip
            // stop before it; if that pushes it below from, it collapses to from and yields a
            // single ring.
            if (length > Tiny) {
                to = Math.Min(to, 1.0 - drift / length);
            }
            if (to < from) {
                to = from;
            }
            // The count is round(span * length / spacing) + 1, kept between 1 and MaxRings. For
            // length 1.5 with the defaults that is round(3.26) + 1 = 4, giving fractions 0.08,
            // 0.37, 0.66 and 0.95.
            int count = Math.Max(1, (int)Math.Round((to - from) * length / spacing) + 1);
            if (count > MaxRings) {
                count = MaxRings;
            }
            List<double> fractions = new List<double>();
            // A single ring sits midway between from and to, which also avoids dividing by count -
            // 1 = 0.
            if (count == 1) {
                fractions.Add((from + to) / 2.0);
                return fractions;
            }
            for (int i = 0; i < count; i++) {
                fractions.Add(from + i * (to - from) / (count - 1));
            }
            return fractions;
        }

        public bool Leans(DonorV3 aim) {
            double length = aim.Length;
            if (length < 1e-9) {
                return false;
            }
            // Because the absolute value of the dot product is used, an aim pointing backwards
            // along the axis counts as aligned; only aims more than 1 degree off the axis lean.
            return Math.Abs(DonorV3.Dot(aim, Target.Unit(0))) / length < Math.Cos(LeanDegrees * Math.PI / 180.0);
        }

        /// <summary>
        /// Each coordinate keeps its fraction across the donor and target extents, and only the
        /// length fraction is remapped, so cross axes scale by the raw size ratio without the
        /// m_stretch clamps.
        /// </summary>
        public DonorV3 Point(DonorV3 p) {
            DonorV3 result = new DonorV3(0.0, 0.0, 0.0);
            for (int k = 0; k < 3; k++) {
                double fraction = Donor.Fraction(p, k);
                if (k == 0) {
                    fraction = MapLength(fraction);
                }
                result += Target.Coordinate(k, fraction) * Target.Unit(k);
            }
            return result;
        }

        /// <summary>
        /// Re-expresses a direction by moving its donor-axis components onto the matching target
        /// axes, with no scaling.
        /// </summary>
        public DonorV3 Rotate(DonorV3 d) {
            DonorV3 result = new DonorV3(0.0, 0.0, 0.0);
            for (int k = 0; k < 3; k++) {
                result += DonorV3.Dot(d, Donor.Unit(k)) * Target.Unit(k);
            }
            return result;
        }

        /// <summary>
        /// Returns how much a direction's length changes under the clamped per-axis stretch; a
        /// direction lying along a unit donor length axis with a length stretch of 1.478 returns
        /// 1.478, and a zero vector returns 1.
        /// </summary>
        public double EmitterStretch(DonorV3 d) {
            double length = d.Length;
            if (length < 1e-9) {
                return 1.0;
            }
            DonorV3 stretched = new DonorV3(0.0, 0.0, 0.0);
            for (int k = 0; k < 3; k++) {
                stretched += DonorV3.Dot(d, Donor.Unit(k)) * m_stretch[k] * Target.Unit(k);
            }
            return stretched.Length / length;
        }
    }

    internal static class DonorWeaponKinds {
        public static DonorKind KindOf(ItemDrop.ItemData.ItemType type, Skills.SkillType skill, string prefabName) {
            // Named prefabs are excluded before the type check, whatever their item type.
            if (Array.IndexOf(NotWeapons, prefabName) >= 0) {
                return DonorKind.None;
            }
            if (type != ItemDrop.ItemData.ItemType.OneHandedWeapon
                && type != ItemDrop.ItemData.ItemType.Bow
                && type != ItemDrop.ItemData.ItemType.TwoHandedWeapon
                && type != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) {
                return DonorKind.None;
            }
            // Only TwoHandedWeapon counts as heavy, so a TwoHandedWeaponLeft item with the Axes
            // skill yields Axe.
            bool heavy = type == ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            switch (skill) {
                case Skills.SkillType.Swords:
                    return heavy ? DonorKind.Greatsword : DonorKind.Sword;
                case Skills.SkillType.Knives:
                    return DonorKind.Knife;
                case Skills.SkillType.Clubs:
                    return heavy ? DonorKind.Sledge : DonorKind.Mace;
                case Skills.SkillType.Polearms:
                    return DonorKind.Atgeir;
                case Skills.SkillType.Spears:
                    return DonorKind.Spear;
                case Skills.SkillType.Axes:
                    return heavy ? DonorKind.Battleaxe : DonorKind.Axe;
                case Skills.SkillType.Bows:
                    return DonorKind.Bow;
                case Skills.SkillType.Crossbows:
                    return DonorKind.Crossbow;
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic:
                    return DonorKind.Staff;
                default:
                    return DonorKind.None;
            }
        }

        public static DonorKind KindOf(ItemDrop.ItemData item) {
            if (item == null || item.m_shared == null) {
                return DonorKind.None;
            }
            // The prefab name from ItemTiers is preferred, and the shared m_name is used when that
            // returns null.
            string prefab = ItemTiers.PrefabName(item) ?? item.m_shared.m_name;
            return KindOf(item.m_shared.m_itemType, item.m_shared.m_skillType, prefab);
        }

        private static readonly string[] NotWeapons = {
            "Tankard", "TankardAnniversary", "TankardOdin", "Tankard_dvergr"
        };

        public static int HeadSign(DonorKind kind) {
            // Spear is the only kind whose head lies on the negative side of the length axis; this
            // sign is what DonorFrame expects as headSign.
            return kind == DonorKind.Spear ? -1 : 1;
        }

        /// <summary>
        /// Each value is the fraction along the length axis, counted from the end opposite the
        /// head, at which the effect zone starts; a sword's zone covers the last 79% toward the
        /// head.
        /// </summary>
        public static double EffectStart(DonorKind kind) {
            switch (kind) {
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
                default: return 0.0;                    // Bow — оружие и есть зона эффекта
            }
        }

        public static double GameEffectStart(DonorKind kind) {
            // Only Atgeir differs from EffectStart here, at 0.55 instead of 0.40.
            return kind == DonorKind.Atgeir ? 0.55 : EffectStart(kind);
        }
    }

    internal static class DonorLooks {
        public const string Fire = "Dyrnwyn";
        public const string Frost = "Frostfire";
        public const string Lightning = "Storming";
        public const string Nature = "Primal";
        public const string Blood = "Bleeding";

        /// <summary>
        /// Maps affix ids to look names, ignoring case; PickLook reads it.
        /// </summary>
        private static readonly Dictionary<string, string> AffixLooks =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { "hellfire_burn", Fire }, { "triumphant_strike", Fire }, { "catalyst_wet", Fire },
            { "chain_combustion", Fire }, { "seismic_slam", Fire }, { "leech_touch", Blood },
            { "ember_blade", Fire }, { "ember_arrow", Fire }, { "retribution_blast", Fire },
            { "frostbite_strike", Frost }, { "absolute_zero_aura", Frost }, { "ymirs_warmth", Frost },
            { "deep_breath_water", Frost }, { "rime_edge", Frost }, { "ice_shell", Frost },
            { "thors_voice", Lightning }, { "harpooner_static", Lightning }, { "storm_shield_buff", Lightning },
            { "warp_field_deflect", Lightning }, { "thunder_tip", Lightning }, { "eitr_bolt", Lightning },
            { "eitr_flow", Lightning }, { "warp_step", Lightning }, { "runes_of_warding", Lightning },
            { "rooting_strike", Nature }, { "vermin_host", Nature }, { "earth_shaker", Nature },
            { "spike_armor_return", Nature }, { "serpent_venom", Nature }, { "mending", Nature },
            { "bloodlust", Blood }, { "soul_reaper", Blood }, { "decay_strike", Blood },
            { "phoenix_rise", Blood }, { "last_stand_shield", Blood }, { "vampiric_edge", Blood },
            { "blood_surge", Blood }
        };

        /// <summary>
        /// Look, then kind, to a donor prefab name. "Thunderblood" has no constant and PickLook
        /// never returns it, and the Fire look lists only a sword.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<DonorKind, string>> Donors =
            new Dictionary<string, Dictionary<DonorKind, string>>() {
            { Frost, DeepNorth("FrostFire") },
            { "Thunderblood", DeepNorth("BloodLightning") },
            { Blood, Ashlands("SwordNiedhoggBlood", "THSwordSlayerBlood", "MaceEldnerBlood", "SpearSplitner_Blood", "BowAshlandsBlood", "CrossbowRipperBlood") },
            { Lightning, Ashlands("SwordNiedhoggLightning", "THSwordSlayerLightning", "MaceEldnerLightning", "SpearSplitner_Lightning", "BowAshlandsStorm", "CrossbowRipperLightning") },
            { Nature, Ashlands("SwordNiedhoggNature", "THSwordSlayerNature", "MaceEldnerNature", "SpearSplitner_Nature", "BowAshlandsRoot", "CrossbowRipperNature") },
            { Fire, new Dictionary<DonorKind, string>() { { DonorKind.Sword, "SwordDyrnwyn" } } }
        };

        /// <summary>
        /// Fills every kind except Staff by prefixing the variant, e.g. "FrostFire" gives
        /// "SwordGold_FrostFire".
        /// </summary>
        private static Dictionary<DonorKind, string> DeepNorth(string variant) {
            return new Dictionary<DonorKind, string>() {
                { DonorKind.Sword, "SwordGold_" + variant }, { DonorKind.Greatsword, "THSwordGold_" + variant },
                { DonorKind.Knife, "KnifeGold_" + variant }, { DonorKind.Axe, "AxeGold_" + variant },
                { DonorKind.Battleaxe, "BattleaxeGold_" + variant }, { DonorKind.Mace, "MaceGold_" + variant },
                { DonorKind.Sledge, "SledgeGold_" + variant }, { DonorKind.Spear, "SpearGold_" + variant },
                { DonorKind.Atgeir, "AtgeirGold_" + variant }, { DonorKind.Bow, "BowGold_" + variant },
                { DonorKind.Crossbow, "CrossbowGold_" + variant }
            };
        }

        /// <summary>
        /// Covers only six kinds, so axes, knives, sledges, atgeirs and staffs get their donor
        /// through the fallback chain in DonorsFor.
        /// </summary>
        private static Dictionary<DonorKind, string> Ashlands(string sword, string greatsword,
            string mace, string spear, string bow, string crossbow) {
            return new Dictionary<DonorKind, string>() {
                { DonorKind.Sword, sword }, { DonorKind.Greatsword, greatsword },
                { DonorKind.Mace, mace }, { DonorKind.Spear, spear },
                { DonorKind.Bow, bow }, { DonorKind.Crossbow, crossbow }
            };
        }

        /// <summary>
        /// Ordered alternatives that are tried after the exact kind.
        /// </summary>
        private static readonly Dictionary<DonorKind, DonorKind[]> Fallbacks = new Dictionary<DonorKind, DonorKind[]> {
            { DonorKind.Sword, new[] { DonorKind.Greatsword, DonorKind.Knife } },
            { DonorKind.Greatsword, new[] { DonorKind.Sword } },
            { DonorKind.Knife, new[] { DonorKind.Sword } },
            { DonorKind.Axe, new[] { DonorKind.Battleaxe, DonorKind.Mace } },
            { DonorKind.Battleaxe, new[] { DonorKind.Axe, DonorKind.Sledge, DonorKind.Mace } },
            { DonorKind.Mace, new[] { DonorKind.Sledge } },
            { DonorKind.Sledge, new[] { DonorKind.Mace } },
            { DonorKind.Spear, new[] { DonorKind.Atgeir } },
            { DonorKind.Atgeir, new[] { DonorKind.Spear } },
            { DonorKind.Staff, new[] { DonorKind.Atgeir, DonorKind.Spear } },
            { DonorKind.Bow, new[] { DonorKind.Crossbow } },
            { DonorKind.Crossbow, new[] { DonorKind.Bow } }
        };

        /// <summary>
        /// "Clouds", "soft cloud" and "fx_Torch_Basic" are in both Followers and Fogs, so both
        /// FollowsWeapon and FogsUp accept them.
        /// </summary>
        private static readonly string[] Followers = {
            "flames", "fx_Torch_Basic", "Burny vfx", "Clouds", "soft cloud",
            "vfx_BloodHit 1", "blood drip", "Sparcs", "Splats"
        };

        private static readonly string[] Spreaders = { "Swirls", "Spores", "Spores_World" };

        private static readonly string[] Fogs = { "Clouds", "soft cloud", "fx_Torch_Basic" };

        public static bool FollowsWeapon(string emitterName) {
            return Array.IndexOf(Followers, BaseName(emitterName)) >= 0;
        }

        public static bool SpreadsAlongWeapon(string emitterName) {
            return Array.IndexOf(Spreaders, BaseName(emitterName)) >= 0;
        }

        public static bool FogsUp(string emitterName) {
            return Array.IndexOf(Fogs, BaseName(emitterName)) >= 0;
        }

        /// <summary>
        /// Strips a trailing " (...)" such as Unity's "(Clone)", e.g. "Sparcs (1)" becomes
        /// "Sparcs". A parenthesis at index 0 is kept, and "vfx_BloodHit 1" has none, so it matches
        /// only exactly.
        /// </summary>
        private static string BaseName(string emitterName) {
            if (string.IsNullOrEmpty(emitterName)) {
                return "";
            }
            int suffix = emitterName.LastIndexOf(" (", StringComparison.Ordinal);
            return suffix > 0 && emitterName.EndsWith(")", StringComparison.Ordinal)
                ? emitterName.Substring(0, suffix)
                : emitterName;
        }

        public static double RingRate(string look) {
            return look == "Thunderblood" ? 0.6 : 1.0;
        }

        public static double RingLife(string look) {
            return look == "Thunderblood" ? 0.6 : 1.0;
        }

        /// <summary>
        /// A null or unknown look, and Fire, fall through to the final defaults in this and the
        /// next tuning methods: size 0.8, density 0.85, size cap 0.35 and life 1.
        /// </summary>
        public static float SizeFactor(string look) {
            if (look == Frost) {
                return 0.45f;
            }
            if (look == Lightning) {
                return 0.5f;
            }
            return look == Nature ? 1.4f : 0.8f;
        }

        public static float DensityFactor(string look) {
            if (look == Frost || look == Lightning) {
                return 0.6f;
            }
            return look == Nature ? 3f : 0.85f;
        }

        public static float ParticleSizeCap(string look) {
            if (look == Lightning) {
                return 0.22f;
            }
            if (look == Frost) {
                return 0.3f;
            }
            if (look == Blood) {
                return 0.28f;
            }
            return look == Nature ? 0.5f : 0.35f;
        }

        public static float LifeFactor(string look) {
            if (look == Nature) {
                return 0.7f;
            }
            return look == Lightning ? 0.85f : 1f;
        }

        /// <summary>
        /// Builds an ordered list without duplicates: the exact kind, then its fallbacks, then
        /// every other kind in the order Enum.GetValues yields. For Lightning and Axe there is no
        /// axe or battleaxe donor, so "MaceEldnerLightning" comes first, followed by the other
        /// Lightning donors. A null or unknown look gives an empty list.
        /// </summary>
        public static List<string> DonorsFor(string look, DonorKind kind) {
            List<string> names = new List<string>();
            Dictionary<DonorKind, string> donors;
            if (look == null || !Donors.TryGetValue(look, out donors)) {
                return names;
            }
            Add(donors, kind, names);
            DonorKind[] fallbacks;
            if (Fallbacks.TryGetValue(kind, out fallbacks)) {
                foreach (DonorKind fallback in fallbacks) {
                    Add(donors, fallback, names);
                }
            }
            // В крайнем случае — донор любого другого оружия.
            foreach (object other in Enum.GetValues(typeof(DonorKind))) {
                Add(donors, (DonorKind)other, names);
            }
            return names;
        }

        private static void Add(Dictionary<DonorKind, string> donors, DonorKind kind, List<string> names) {
            string name;
            // Skipping names already listed means a kind reached again in the enum sweep, or two
            // kinds sharing a prefab, appear only once.
            if (donors.TryGetValue(kind, out name) && !names.Contains(name)) {
                names.Add(name);
            }
        }

        /// <summary>Облик аффикса с наибольшим значением; иначе — по самому сильному
        /// стихийному бонусу.</summary>
        public static string PickLook(SeidrData data, Bonuses bonuses) {
            string fromAffix = null;
            // Since highest starts at 0 and the test is >=, a later slot with an equal value wins
            // and affixes with negative values are never chosen.
            float highest = 0f;
            if (data != null && data.Slots != null) {
                for (int i = 0; i < data.Slots.Length; i++) {
                    Affix affix = data.Slots[i];
                    string look;
                    if (affix != null && AffixLooks.TryGetValue(affix.Id, out look) && affix.Value >= highest) {
                        highest = affix.Value;
                        fromAffix = look;
                    }
                }
            }
            if (fromAffix != null) {
                return fromAffix;
            }

            // The Poison bonus drives the Nature look.
            float fire = bonuses.Fire, frost = bonuses.Frost, lightning = bonuses.Lightning,
                nature = bonuses.Poison;
            float strongest = Mathf.Max(fire, Mathf.Max(frost, Mathf.Max(lightning, nature)));
            // A strongest bonus of 0.01 or less means no look at all.
            if (strongest <= 0.01f) {
                return null;
            }
            // On ties the priority is Frost, Lightning, Nature, then Fire, and Fire is also the
            // result when fire is the strongest.
            if (Mathf.Approximately(strongest, frost)) {
                return Frost;
            }
            if (Mathf.Approximately(strongest, lightning)) {
                return Lightning;
            }
            if (Mathf.Approximately(strongest, nature)) {
                return Nature;
            }
            return Fire;
        }

        public static double RateBoost(string look) {
            return look == Blood ? 2.5 : 1.0;
        }
    }
}
