using System;
using System.Collections.Generic;

namespace SeidrEnchanting;

// How much a donor's effect is stretched along each of its axes to crown a different emitter, with no
// Unity types in it so that it stays testable.
internal sealed class DonorFit
{
    // How far an effect may be stretched or shrunk along the weapon's length and across it, and how
    // far its rate may change.
    public const double MinLengthStretch = 0.25;
    /// <summary>
    /// Bounds on the per-axis stretch and on the rate factor, so a very short or very long target
    /// never gets an effect squashed to nothing or blown far past it.
    /// </summary>
    public const double MaxLengthStretch = 4.0;
    public const double MinSideStretch = 0.5;
    public const double MaxSideStretch = 2.0;
    public const double MinRate = 0.5;
    public const double MaxRate = 2.0;

    public readonly DonorFrame Donor;   // the weapon the effect comes from
    public readonly DonorFrame Target;  // the weapon that was crafted with it

    private readonly double M_donorStart;   // how far along its length the donor's effect begins
    private readonly double M_targetStart;  // where it begins along the new weapon

    // How much the effect's rate changes with the length of the business end, within MinRate and
    // MaxRate.
    public readonly double RateFactor;

    // For an emitter that traces the weapon's surface instead, measured against the whole length of
    // the new weapon.
    public readonly double TraceRateFactor;

    // How far an emitter's aim may lie off the weapon's length before it counts as leaning.
    public const double LeanDegrees = 1.0;

    /// <summary>
    /// Per-axis stretch of the donor's frame, index 0 along the length and 1 and 2 across it,
    /// filled once in the constructor.
    /// </summary>
    private readonly double[] m_stretch = new double[3];

    public DonorFit(DonorFrame donor, DonorFrame target, double donorStart, double targetStart)
    {
        Donor = donor;
        Target = target;
        M_donorStart = donorStart;
        M_targetStart = targetStart;

        // Only the part from the effect's start to the tip is compared: a sword donor starting at
        // 0.21 of length 1.0 against a target starting at 0.4 of length 2.0 gives 0.6 * 2.0 /
        // 0.79, about 1.52.
        double businessEnd = BusinessEndRatio();
        m_stretch[0] = Clamp(businessEnd, MinLengthStretch, MaxLengthStretch);
        for (int k = 1; k < 3; ++k)
        {
            m_stretch[k] = Clamp(Ratio(k), MinSideStretch, MaxSideStretch);
        }

        // The rate follows the same business-end ratio but within the narrower MinRate..MaxRate
        // range, so 1.52 stays 1.52 while 3.0 becomes 2.0.
        RateFactor = Clamp(businessEnd, MinRate, MaxRate);
        double donorEnd = (1.0 - donorStart) * donor.Size(0);
        // Traced emitters cover the target's whole length, so the target's full size is set
        // against the donor's business end; a donor with no business end keeps its rate.
        TraceRateFactor = donorEnd < 1e-6 ? 1.0 : Clamp(target.Size(0) / donorEnd, MinRate, MaxRate);
    }

    // How far a particle travels over its lifetime, whether the emitter fires it or merely throws it
    // about.
    public static double Drift(bool firedAlongAxis, double startSpeed, double velocityAlongAxis, double radial, double lifetime)
    {
        // The start speed only counts when the emitter fires along its own axis; otherwise only
        // the velocity over lifetime moves the particles. A negative radial can pull the sum below
        // zero, which the next line clamps.
        double velocity = (firedAlongAxis ? Math.Abs(startSpeed) : 0.0) + Math.Abs(velocityAlongAxis) + radial;
        return Math.Max(0.0, velocity) * lifetime;
    }

    // The fractions along the length at which a ring of copies is placed, closest to the hilt first:
    // spaced evenly, and ending early enough that the particles' drift stays on the weapon.
    public static List<double> RingFractions(double length, double drift = 0.0, double spacing = 0.4, double from = 0.08, double to = 0.95)
    {
        if (length > 1e-6)
        {
            // Pulls the last ring back so a particle drifting its full distance ends at the tip:
            // length 2.0 with drift 0.3 caps the end at 0.85.
            to = Math.Min(to, 1.0 - drift / length);
        }

        // When drift is at least the whole length the range collapses to the single point from.
        if (to < from)
        {
            to = from;
        }

        // One ring per spacing of length: from 0.08 to 0.95 on length 2.0 gives round(4.35) + 1 =
        // 5 rings; there is always at least one.
        int count = Math.Max(1, (int)Math.Round((to - from) * length / spacing) + 1);
        var fractions = new List<double>();
        if (count == 1)
        {
            // A single ring sits midway so no division by count - 1 can be zero.
            fractions.Add((from + to) / 2.0);
            return fractions;
        }

        for (int i = 0; i < count; ++i)
        {
            fractions.Add(from + i * (to - from) / (count - 1));
        }

        return fractions;
    }

    // Whether a direction is held more than LeanDegrees away from the length of the target.
    public bool Leans(DonorV3 aim)
    {
        double length = aim.Length;
        // A zero vector has no direction and is treated as lying along the length.
        if (length < 1e-9)
        {
            return false;
        }

        // Compares the cosine of the angle to the length against that of LeanDegrees; the absolute
        // value makes aiming toward the hilt count the same as toward the tip.
        return Math.Abs(DonorV3.Dot(aim, Target.Unit(0))) / length < Math.Cos(LeanDegrees * Math.PI / 180.0);
    }

    // The point, in the target's coordinates, that the donor's point p is given to.
    public DonorV3 Point(DonorV3 p)
    {
        DonorV3 point = new DonorV3(0.0, 0.0, 0.0);
        for (int k = 0; k < 3; ++k)
        {
            // Each point is taken as fractions of the donor's bounds per axis, so only the length
            // axis needs the piecewise map and the others scale in proportion.
            double fraction = Donor.Fraction(p, k);
            if (k == 0)
            {
                fraction = MapLength(fraction);
            }

            point = point + Target.Coordinate(k, fraction) * Target.Unit(k);
        }

        return point;
    }

    // The direction the donor's direction d is given to.
    public DonorV3 Rotate(DonorV3 d)
    {
        DonorV3 rotated = new DonorV3(0.0, 0.0, 0.0);
        for (int k = 0; k < 3; ++k)
        {
            // Maps direction components from the donor's axes onto the target's without any
            // stretch, so lengths of directions are kept.
            rotated = rotated + DonorV3.Dot(d, Donor.Unit(k)) * Target.Unit(k);
        }

        return rotated;
    }

    // How one emitter's dimension along the direction d is stretched when re-applied to the target:
    // the ratio of that dimension with the scale applied to the length of the direction it lies in.
    public double EmitterStretch(DonorV3 d)
    {
        double length = d.Length;
        if (length < 1e-9)
        {
            // A zero direction is left unstretched.
            return 1.0;
        }

        DonorV3 stretched = new DonorV3(0.0, 0.0, 0.0);
        for (int k = 0; k < 3; ++k)
        {
            stretched = stretched + DonorV3.Dot(d, Donor.Unit(k)) * m_stretch[k] * Target.Unit(k);
        }

        return stretched.Length / length;
    }

    // Maps a fraction along the donor's length onto the target's: the part before the effect begins
    // and the part from there to the tip are each stretched to fit their new place.
    private double MapLength(double f)
    {
        // The hilt part is mapped linearly from [0, donorStart) to [0, targetStart); a donor with
        // no hilt part falls through to the tip mapping.
        if (f < M_donorStart && M_donorStart > 1e-6)
        {
            return f * M_targetStart / M_donorStart;
        }

        double donorTip = 1.0 - M_donorStart;
        if (donorTip > 1e-6)
        {
            // From the effect start to the tip: donor 0.21..1 to target 0.4..1, so donor 0.6 goes
            // to 0.4 + 0.39 * 0.6 / 0.79, about 0.70.
            return M_targetStart + (f - M_donorStart) * (1.0 - M_targetStart) / donorTip;
        }

        return f;
    }

    private double Ratio(int k)
    {
        double donor = Donor.Size(k);
        // A flat donor axis gives no ratio, so that axis is left at 1.
        return donor < 1e-6 ? 1.0 : Target.Size(k) / donor;
    }

    private double BusinessEndRatio()
    {
        double donorEnd = (1.0 - M_donorStart) * Donor.Size(0);
        return donorEnd < 1e-6 ? 1.0 : (1.0 - M_targetStart) * Target.Size(0) / donorEnd;
    }

    private static double Clamp(double v, double min, double max)
    {
        return v < min ? min : (v > max ? max : v);
    }
}
