using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeidrEnchanting;

// Write the fitted placements onto the enchantment: the fitter works on a smoothed
// centerline, and a real particle does not hang at its own data point,
// it drifts along that line. Each ring is therefore placed where the generated effect
// will have put it on the sword, and leaning fans are mirrored onto both sides of it.
internal static class DonorCopier
{
    public static void Copy(Transform part, Transform donorModel, Transform container, DonorFit fit,
        MeshRenderer surface, double rateBoost, double ringRate, double ringLife,
        bool lightning = false)
    {
        var copy = UnityEngine.Object.Instantiate(part.gameObject, container, false).transform;

        var inverseModel = donorModel.worldToLocalMatrix;
        var unrotate = Quaternion.Inverse(donorModel.rotation);
        var remap = Quaternion.LookRotation(ToUnity(fit.Rotate(new DonorV3(0, 0, 1))),
            ToUnity(fit.Rotate(new DonorV3(0, 1, 0))));

        // Scale of the part relative to the donor model. Column magnitudes drop rotation, and also
        // any mirroring, since a magnitude is never negative.
        var combined = inverseModel * part.localToWorldMatrix;
        copy.localScale = new Vector3(combined.GetColumn(0).magnitude,
            combined.GetColumn(1).magnitude, combined.GetColumn(2).magnitude);

        var donors = part.GetComponentsInChildren<Transform>(true);
        var copies = copy.GetComponentsInChildren<Transform>(true);
        // Donor and copy lists are paired by index; this holds because the copy is a clone of the
        // same hierarchy, so both depth-first walks visit matching transforms. The bound on both
        // lengths only guards against a mismatch.
        for (int i = 0; i < donors.Length && i < copies.Length; i++)
        {
            var inModel = inverseModel.MultiplyPoint3x4(donors[i].position);
            copies[i].position = container.TransformPoint(
                ToUnity(fit.Point(new DonorV3(inModel.x, inModel.y, inModel.z))));
            // The donor model's rotation is removed first, then donor axes are turned onto the
            // fitted axes, then the result is put into the container's frame.
            copies[i].rotation = container.rotation * remap * (unrotate * donors[i].rotation);
        }

        var donorSystems = part.GetComponentsInChildren<ParticleSystem>(true);
        var copySystems = copy.GetComponentsInChildren<ParticleSystem>(true);
        var rings = new List<ParticleSystem>();

        for (int j = 0; j < donorSystems.Length && j < copySystems.Length; j++)
        {
            var name = donorSystems[j].gameObject.name;
            var donorShape = donorSystems[j].shape;
            // Carried along the whole blade already — donor meshes included,
            // whose own size may be hand-made on another character's scale.
            bool alreadyTraces =
                (donorShape.shapeType == ParticleSystemShapeType.MeshRenderer && donorShape.meshRenderer != null)
                || (donorShape.shapeType == ParticleSystemShapeType.Mesh && donorShape.mesh != null);

            var emission = copySystems[j].emission;
            // Lightning bolts always take the box, even when the donor already traced a mesh; fog
            // systems skip this and fall through to the tracing or stretch checks.
            if (lightning && !DonorLooks.FogsUp(name))
            {
                // Bolts fill a box along the blade, a little wider than
                // the blade's thickness.
                double thickness = Math.Max(fit.Target.Size(1), fit.Target.Size(2)) * 0.55;
                BladeVolume(copySystems[j], container, fit, thickness);
            }
            else if (alreadyTraces || DonorLooks.FollowsWeapon(name))
            {
                // With lightning on, a tracing system never traces the weapon mesh; it takes the
                // box at its default width.
                if (surface != null && !lightning)
                    Trace(copySystems[j], surface, fit);
                else
                    BladeVolume(copySystems[j], container, fit);
            }
            else
            {
                Stretch(copySystems[j], unrotate * donorSystems[j].transform.rotation, fit);
            }

            // Lightning fog is silenced: no steady rate and no burst particles.
            if (DonorLooks.SpreadsAlongWeapon(name))
            {
                // Resets the rate to the donor's, discarding the trace or stretch rate factor
                // applied above, so ring density depends only on ringRate.
                emission.rateOverTimeMultiplier = donorSystems[j].emission.rateOverTimeMultiplier;
                // Bursts are thinned through their probability, not their count.
                Scale(copySystems[j], ringRate);
                var ringMain = copySystems[j].main;
                ringMain.startLifetime = Times(ringMain.startLifetime, ringLife);
                rings.Add(copySystems[j]);
            }
            else if (lightning && DonorLooks.FogsUp(name))
            {
                // Burst probabilities are left as they are; zeroing every count is enough to keep
                // bursts empty.
                emission.rateOverTimeMultiplier = 0f;
                for (int b = 0; b < emission.burstCount; b++)
                {
                    var burst = emission.GetBurst(b);
                    burst.count = 0f;
                    emission.SetBurst(b, burst);
                }
            }
            else
            {
                emission.rateOverTimeMultiplier *= (float)rateBoost;
            }
        }

        // Spreading runs after every system is adjusted, so a cloned ring also carries
        // already-adjusted child systems nested under it.
        for (int i = 0; i < rings.Count; i++)
            Spread(rings[i], container, fit);
    }

    private static double MetresPerUnit(Transform container, Vector3 axis)
    {
        // With no container, one unit counts as one metre.
        if (container == null) return 1.0;
        return container.TransformVector(axis).magnitude;
    }

    // Fans and glow rings are staggered along the blade rather than stacked on one point.
    private static void Spread(ParticleSystem ring, Transform container, DonorFit fit)
    {
        var mainTransform = ring.transform;
        var axis = ToUnity(fit.Target.Unit(0));
        var center = Centerline(fit);

        var offset = container.InverseTransformPoint(mainTransform.position);
        // Only the ring's position along the blade is kept; its sideways offset from the
        // centerline is dropped.
        offset = center + axis * Vector3.Dot(offset - center, axis);

        double bladeLength = fit.Target.Size(0);
        double perUnit = MetresPerUnit(container, axis);
        // A container scaled to nearly zero would give a meaningless length, so the raw length is
        // used instead.
        double bladeMetres = perUnit > 0.000001 ? bladeLength * perUnit : bladeLength;
        double centerT = fit.Target.Fraction(FromUnity(offset), 0);
        var baseRotation = mainTransform.rotation;
        bool mirrorable = Leans(ring, container, fit);
        if (mirrorable)
        {
            // A leaning ring emits at half rate.
            Scale(ring, 0.5);
        }
        var shape = ring.shape;

        // A cone is turned so that its emitted direction lies along the blade,
        // keeping the side of the blade it already pointed to.
        if (IsCone(ring))
        {
            var emitted = baseRotation * Quaternion.Euler(shape.rotation) * Vector3.forward;
            var along = container.TransformDirection(axis);
            // Flipping keeps the new direction on the same side as the old one, so the turn is
            // never more than 90 degrees.
            if (Vector3.Dot(emitted, along) < 0f)
                along = -along;
            baseRotation = Quaternion.FromToRotation(emitted, along) * baseRotation;
        }
        var mirrored = Quaternion.AngleAxis(180f,
            container.TransformDirection(axis)) * baseRotation;

        // One placement per returned fraction; how many depends on the blade's length in metres
        // and on how far the ring drifts.
        var fractions = DonorFit.RingFractions(bladeMetres, Drift(ring), 0.4, 0.08, 0.95);

        var group = new List<Transform>();
        for (int i = 0; i < fractions.Count; i++)
        {
            // Positions are relative to the ring's own fraction: with centerT 0.5, a fraction of
            // 0.8 and a length of 0.9 give +0.27 units along the axis.
            var point = container.TransformPoint(offset + axis * (float)((fractions[i] - centerT) * bladeLength));
            // The first placement reuses the ring itself. With no fractions the ring stays where
            // it was and its shape is not centred.
            var target = i == 0 ? mainTransform
                : UnityEngine.Object.Instantiate(mainTransform.gameObject, mainTransform.parent, false).transform;
            Place(target, point, baseRotation);
            group.Add(target);

            // Fan blades stand both ways round, so the second cone
            // is instanced on the other side.
            if (mirrorable)
            {
                var twin = UnityEngine.Object.Instantiate(mainTransform.gameObject,
                    mainTransform.parent, false).transform;
                Place(twin, point, mirrored);
                group.Add(twin);
            }
        }

        // Shape offset rides on its own transform, in its own coordinates.
        for (int i = 0; i < group.Count; i++)
            CenterShape(group[i], container, axis, center);
    }

    // Projects every shape offset in the group onto the blade's centerline, so
    // each ring sits along the blade however far off it its shape was placed.
    private static void CenterShape(Transform t, Transform container, Vector3 axis, Vector3 center)
    {
        foreach (var system in t.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (system == null) continue;
            var shape = system.shape;
            // The shape offset is in the system's local space, so it is taken into container
            // space, projected there, and brought back.
            var position = container.InverseTransformPoint(
                system.transform.TransformPoint(shape.position));
            position = center + axis * Vector3.Dot(position - center, axis);
            shape.position = system.transform.InverseTransformPoint(container.TransformPoint(position));
        }
    }

    // Midpoint of the blade from TargetStart to 1 along its length,
    // centred across the other two axes.
    private static Vector3 Centerline(DonorFit fit)
    {
        var point = new DonorV3(0, 0, 0);
        // With TargetStart 0.2 the midpoint is at 0.6 along the length.
        double mid = (fit.TargetStart + 1.0) * 0.5;
        for (int k = 0; k < 3; k++)
            point += fit.Target.Coordinate(k, k == 0 ? mid : 0.5) * fit.Target.Unit(k);
        return ToUnity(point);
    }

    private static void Place(Transform copy, Vector3 position, Quaternion rotation)
    {
        copy.position = position;
        copy.rotation = rotation;
    }

    // Needs the shape rotation folded in, same as the stretch path.
    private static bool Leans(ParticleSystem ring, Transform container, DonorFit fit)
    {
        if (!IsCone(ring)) return false;
        var shape = ring.shape;
        // Converted into container space before fit.Leans, which works in the fitted frame.
        var emitted = ring.transform.rotation * Quaternion.Euler(shape.rotation) * Vector3.forward;
        return fit.Leans(FromUnity(container.InverseTransformDirection(emitted)));
    }

    private static void Scale(ParticleSystem system, double factor)
    {
        var emission = system.emission;
        emission.rateOverTimeMultiplier *= (float)factor;
        for (int b = 0; b < emission.burstCount; b++)
        {
            var burst = emission.GetBurst(b);
            burst.probability *= (float)factor;
            emission.SetBurst(b, burst);
        }
    }

    private static bool IsCone(ParticleSystem system)
    {
        var kind = system.shape.shapeType;
        return kind == ParticleSystemShapeType.Cone || kind == ParticleSystemShapeType.ConeVolume;
    }

    private static double Drift(ParticleSystem ring)
    {
        var velocity = ring.velocityOverLifetime;
        return DonorFit.Drift(IsCone(ring),
            Mean(ring.main.startSpeed),
            velocity.enabled ? Mean(velocity.z) : 0f,
            velocity.enabled ? Mean(velocity.radial) : 0f,
            Mean(ring.main.startLifetime));
    }

    private static ParticleSystem.MinMaxCurve Times(ParticleSystem.MinMaxCurve curve, double factor)
    {
        float f = (float)factor;
        // Both curve modes scale only through curveMultiplier; the curve keys stay as they are.
        switch (curve.mode)
        {
            case ParticleSystemCurveMode.Constant:
                curve.constant *= f;
                break;
            case ParticleSystemCurveMode.TwoConstants:
                curve.constantMin *= f;
                curve.constantMax *= f;
                break;
            default:
                curve.curveMultiplier *= f;
                break;
        }
        return curve;
    }

    private static float Mean(ParticleSystem.MinMaxCurve curve)
    {
        switch (curve.mode)
        {
            case ParticleSystemCurveMode.Constant:
                return curve.constant;
            case ParticleSystemCurveMode.TwoConstants:
                return (curve.constantMin + curve.constantMax) * 0.5f;
            // For curve modes this is the multiplier, not the curve's average value.
            default:
                return curve.curveMultiplier;
        }
    }

    // Emits from the edges of the weapon's own mesh, in world space.
    private static void Trace(ParticleSystem system, MeshRenderer surface, DonorFit fit)
    {
        var shape = system.shape;
        shape.shapeType = ParticleSystemShapeType.MeshRenderer;
        shape.meshRenderer = surface;
        shape.meshShapeType = ParticleSystemMeshShapeType.Edge;
        shape.useMeshColors = false;
        // The shape offsets are cleared so emission sits exactly on the renderer.
        shape.position = Vector3.zero;
        shape.rotation = Vector3.zero;
        shape.scale = Vector3.one;

        var emission = system.emission;
        emission.rateOverTimeMultiplier *= (float)fit.TraceRateFactor;

        var main = system.main;
        // World space leaves particles behind as the weapon moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
    }

    // A donor mesh's own dimensions are whatever size its author worked at, so
    // the system emits from a box laid along the fitted blade instead.
    private static void BladeVolume(ParticleSystem system, Transform container, DonorFit fit,
        double lateral = 0.0)
    {
        var shape = system.shape;
        shape.shapeType = ParticleSystemShapeType.Box;
        // The mesh references are cleared so that only the box is used.
        shape.mesh = null;
        shape.meshRenderer = null;
        shape.meshShapeType = ParticleSystemMeshShapeType.Triangle;
        shape.useMeshColors = false;

        var axis = ToUnity(fit.Target.Unit(0));
        var normal = ToUnity(fit.Target.Unit(1));
        var center = Centerline(fit);
        shape.position = system.transform.InverseTransformPoint(container.TransformPoint(center));

        var world = Quaternion.LookRotation(container.TransformDirection(axis),
            container.TransformDirection(normal));
        // The box's z axis runs along the blade and its y axis toward the blade's second axis.
        shape.rotation = (Quaternion.Inverse(system.transform.rotation) * world).eulerAngles;

        double length = fit.Target.Size(0);
        double width = Math.Min(fit.Target.Size(1), fit.Target.Size(2));
        // The default is half the thinner side, floored at 0.005; a side of 0.01 gives 0.005. The
        // length is floored at 0.05.
        double lateralWidth = lateral > 0.0 ? lateral : width * 0.5;
        lateralWidth = Math.Max(lateralWidth, 0.005);
        shape.scale = new Vector3((float)lateralWidth, (float)lateralWidth, (float)Math.Max(length, 0.05));

        var emission = system.emission;
        emission.rateOverTimeMultiplier *= (float)fit.TraceRateFactor;

        var main = system.main;
        // Local space keeps the box, and the particles in it, moving with the weapon.
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        if (system.trails.enabled)
        {
            // Trailed particles get a size scaled to the blade when they
            // have none, and trail vertices spaced to match.
            if (Mean(main.startSize) <= 0.00001f)
            {
                // For a length of 1.0 this gives 0.02 to 0.045; for 0.5 the floors take over,
                // giving 0.02 to 0.04.
                main.startSize = new ParticleSystem.MinMaxCurve(
                    (float)Math.Max(length * 0.02, 0.02),
                    (float)Math.Max(length * 0.045, 0.04));
            }
            var trails = system.trails;
            trails.minVertexDistance = (float)Math.Max(length * 0.01, 0.005);
            trails.ratio = 1f;

            // A trailed system that stands still has no motion to trail, it just
            // stamps rods in place. About a third of a blade-length of travel per
            // lifetime gives the trail something to draw.
            float lifetime = Mean(main.startLifetime);
            // An infinite or near-zero lifetime would make the speed meaningless, so the speed is
            // left unchanged.
            if (!float.IsInfinity(lifetime) && lifetime > 0.0001f)
            {
                // For a length of 0.9 and a lifetime of 0.6 this gives 0.51, so speeds range from
                // 0.204 to 0.561.
                float speed = (float)(length * 0.34) / lifetime;
                main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.4f, speed * 1.1f);
            }
        }
    }

    // World-space donor stretched along its own local axes, so only its
    // projection onto the physical blade applies.
    private static void Stretch(ParticleSystem system, Quaternion donorRotation, DonorFit fit)
    {
        var shape = system.shape;
        // Scale uses the shape rotation, but position does not, because shape.position sits in the
        // transform's space before that rotation is applied.
        var emitter = donorRotation * Quaternion.Euler(shape.rotation);
        // Each box axis is scaled by the stretch of the direction it points in.
        shape.scale = Vector3.Scale(shape.scale, Along(emitter, fit));
        shape.position = Vector3.Scale(shape.position, Along(donorRotation, fit));

        var emission = system.emission;
        emission.rateOverTimeMultiplier *= (float)fit.RateFactor;
    }

    private static Vector3 Along(Quaternion rotation, DonorFit fit)
    {
        return new Vector3(
            (float)fit.EmitterStretch(FromUnity(rotation * Vector3.right)),
            (float)fit.EmitterStretch(FromUnity(rotation * Vector3.up)),
            (float)fit.EmitterStretch(FromUnity(rotation * Vector3.forward)));
    }

    private static Vector3 ToUnity(DonorV3 v) => new Vector3((float)v.X, (float)v.Y, (float)v.Z);
    private static DonorV3 FromUnity(Vector3 v) => new DonorV3(v.x, v.y, v.z);
}
