using System.Collections.Generic;
using UnityEngine;

namespace SeidrEnchanting;

// Copies an effect off a donor weapon onto another weapon, fitting it there: the donor's points and
// directions are given to the new weapon's, and each emitter's shape is stretched or shrunk to match.
internal static class DonorCopier
{
    // Copies part, which lies under donorModel, into container on the new weapon. surface, where it
    // is given, is the new weapon's renderer, onto which emitters that follow the weapon are traced.
    // The rateBoost is applied to every particle system that is not spread in rings, and the ring
    // settings to the ones that are.
    public static void Copy(Transform part, Transform donorModel, Transform container, DonorFit fit,
        MeshRenderer surface, double rateBoost, double ringRate, double ringLife)
    {
        // Instantiated with worldPositionStays false so the copy starts in the container's local
        // space before every transform is overwritten below.
        Transform copy = Object.Instantiate(part.gameObject, container, false).transform;

        // The displacement, rotation and magnitude of the donor's emitter are those of the donor's
        // model.
        Matrix4x4 donorWorldToLocalMatrix = donorModel.worldToLocalMatrix;
        Quaternion unrotate = Quaternion.Inverse(donorModel.rotation);
        // The fit's frame as a rotation: the images of the donor's forward and up axes become the
        // copy's forward and up.
        Quaternion fitRotation = Quaternion.LookRotation(
            ToUnity(fit.Rotate(new DonorV3(0.0, 0.0, 1.0))),
            ToUnity(fit.Rotate(new DonorV3(0.0, 1.0, 0.0))));

        // The copy takes the part's scale relative to the donor's model.
        Matrix4x4 worldMatrix = donorWorldToLocalMatrix * part.localToWorldMatrix;
        // The column magnitudes are the scale of the part as seen from the donor's model, which
        // the copy then keeps under the container.
        copy.localScale = new Vector3(worldMatrix.GetColumn(0).magnitude,
            worldMatrix.GetColumn(1).magnitude, worldMatrix.GetColumn(2).magnitude);

        // Piecewise one-to-one assignment of transform coordinates. We keep the relative hierarchy.
        Transform[] donorAllTransforms = part.GetComponentsInChildren<Transform>(true);
        Transform[] ourAllTransforms = copy.GetComponentsInChildren<Transform>(true);

        // Pairs the two hierarchies by index; this relies on the copy listing its transforms in
        // the same order as the part, which holds since it was cloned from it.
        for (int i = 0; i < donorAllTransforms.Length && i < ourAllTransforms.Length; ++i)
        {
            Vector3 local = donorWorldToLocalMatrix.MultiplyPoint3x4(donorAllTransforms[i].position);
            ourAllTransforms[i].position = container.TransformPoint(
                ToUnity(fit.Point(new DonorV3(local.x, local.y, local.z))));
            // The donor's world rotation is taken into the donor model's frame, turned by the fit,
            // then into the container's world frame.
            ourAllTransforms[i].rotation = container.rotation * fitRotation * (unrotate * donorAllTransforms[i].rotation);
        }

        // Piecewise one-to-one fitting of the donor's particle shapes and emissions. We keep the
        // relative hierarchy.
        ParticleSystem[] donorAllSystems = part.GetComponentsInChildren<ParticleSystem>(true);
        ParticleSystem[] ourAllSystems = copy.GetComponentsInChildren<ParticleSystem>(true);
        var rings = new List<ParticleSystem>();

        for (int i = 0; i < donorAllSystems.Length && i < ourAllSystems.Length; ++i)
        {
            string emitterName = donorAllSystems[i].gameObject.name;
            if (surface != null && DonorLooks.FollowsWeapon(emitterName))
            {
                // This emitter is fired from the weapon's own surface instead.
                Trace(ourAllSystems[i], surface, fit);
            }
            else
            {
                // The donor's rotation relative to its model, so the stretch is measured in the
                // same frame as the fit.
                Stretch(ourAllSystems[i], unrotate * donorAllSystems[i].transform.rotation, fit);
            }

            ParticleSystem.EmissionModule emission = ourAllSystems[i].emission;
            if (DonorLooks.SpreadsAlongWeapon(emitterName))
            {
                // A ring keeps the donor's own rate, scaled by the ring settings, and its lifetime
                // is scaled likewise.
                emission.rateOverTimeMultiplier = donorAllSystems[i].emission.rateOverTimeMultiplier;
                Scale(ourAllSystems[i], ringRate);
                ParticleSystem.MainModule main = ourAllSystems[i].main;
                main.startLifetime = Times(main.startLifetime, ringLife);
                rings.Add(ourAllSystems[i]);
            }
            else
            {
                // Traced and stretched non-ring emitters have already been scaled by the fit; the
                // look's boost is applied on top.
                emission.rateOverTimeMultiplier *= (float)rateBoost;
            }
        }

        // The rings are spread only once all of their emitters have been placed.
        foreach (ParticleSystem ring in rings)
        {
            Spread(ring, container, fit);
        }
    }

    // Places copies of a ring's emitter at evenly spaced points along the new weapon's length. Where
    // the emitter leans off the length, each copy is halved in rate and joined by one turned half a
    // turn about the length.
    private static void Spread(ParticleSystem ring, Transform container, DonorFit fit)
    {
        Transform axis = ring.transform;
        Vector3 along = ToUnity(fit.Target.Unit(0));
        // Measured in the container's space because the fit's target frame is expressed there.
        Vector3 placement = container.InverseTransformPoint(axis.position);
        double length = fit.Target.Size(0);
        double at = fit.Target.Fraction(FromUnity(placement), 0);
        Quaternion rotation = axis.rotation;
        bool aimed = Leans(ring, container, fit);
        if (aimed)
        {
            // Halved because a mirrored copy is added at every place below, keeping the total rate
            // the same.
            Scale(ring, 0.5);
        }

        // The mirrored rotation turns half a turn about the length in world space.
        Quaternion opposite = Quaternion.AngleAxis(180.0f, container.TransformDirection(along)) * rotation;

        // The first place takes the emitter itself, each further place a copy of it.
        List<double> fractions = DonorFit.RingFractions(length, Drift(ring));
        for (int i = 0; i < fractions.Count; ++i)
        {
            // Moves along the length from where the emitter sits now to each fraction: at 0.3 on
            // length 2.0, fraction 0.08 moves by -0.44.
            Vector3 point = container.TransformPoint(placement + along * (float)((fractions[i] - at) * length));
            Place(i == 0 ? axis : Object.Instantiate(ring.gameObject, axis.parent, false).transform, point, rotation);
            if (aimed)
            {
                Place(Object.Instantiate(ring.gameObject, axis.parent, false).transform, point, opposite);
            }
        }
    }

    private static void Place(Transform copy, Vector3 position, Quaternion rotation)
    {
        copy.position = position;
        copy.rotation = rotation;
    }

    // Whether the emitter is a cone whose aim lies off the weapon's length.
    private static bool Leans(ParticleSystem ring, Transform container, DonorFit fit)
    {
        if (!IsCone(ring))
        {
            return false;
        }

        // The cone's aim is the emitter's forward turned by the shape's own rotation, taken into
        // the container's space.
        Vector3 fired = container.InverseTransformDirection(ring.transform.rotation * Quaternion.Euler(ring.shape.rotation) * Vector3.forward);
        return fit.Leans(FromUnity(fired));
    }

    // Scales the rate over time and the probability of every burst in the emission.
    private static void Scale(ParticleSystem system, double factor)
    {
        ParticleSystem.EmissionModule emission = system.emission;
        emission.rateOverTimeMultiplier *= (float)factor;
        for (int i = 0; i < emission.burstCount; ++i)
        {
            ParticleSystem.Burst burst = emission.GetBurst(i);
            // Bursts are scaled by probability, so with factor above 1 a probability past 1 just
            // always fires.
            burst.probability *= (float)factor;
            emission.SetBurst(i, burst);
        }
    }

    private static bool IsCone(ParticleSystem system)
    {
        ParticleSystemShapeType type = system.shape.shapeType;
        return type == ParticleSystemShapeType.Cone || type == ParticleSystemShapeType.ConeVolume;
    }

    // How far a ring's particles move while they live.
    private static double Drift(ParticleSystem ring)
    {
        ParticleSystem.VelocityOverLifetimeModule velocity = ring.velocityOverLifetime;
        // Only the z velocity is taken as motion along the axis, and curves count by their
        // multiplier alone.
        return DonorFit.Drift(IsCone(ring), Mean(ring.main.startSpeed),
            velocity.enabled ? Mean(velocity.z) : 0.0f,
            velocity.enabled ? Mean(velocity.radial) : 0.0f,
            Mean(ring.main.startLifetime));
    }

    private static ParticleSystem.MinMaxCurve Times(ParticleSystem.MinMaxCurve curve, double factor)
    {
        float f = (float)factor;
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
                // For curve modes the multiplier scales the whole curve, leaving its shape.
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
                return (curve.constantMin + curve.constantMax) / 2f;
            default:
                // For curves the multiplier stands in for the mean; the curve's shape is ignored.
                return curve.curveMultiplier;
        }
    }

    // Makes the emitter fire from the edges of the new weapon's mesh, in world space, at a rate
    // scaled by the fit's trace rate.
    private static void Trace(ParticleSystem system, MeshRenderer surface, DonorFit fit)
    {
        ParticleSystem.ShapeModule shape = system.shape;
        shape.shapeType = ParticleSystemShapeType.MeshRenderer;
        shape.meshRenderer = surface;
        // Edge emission fires along the mesh outline; the shape offsets are reset because they
        // were set for the donor's shape, not the mesh.
        shape.meshShapeType = ParticleSystemMeshShapeType.Edge;
        shape.useMeshColors = false;
        shape.position = Vector3.zero;
        shape.rotation = Vector3.zero;
        shape.scale = Vector3.one;

        ParticleSystem.EmissionModule emission = system.emission;
        emission.rateOverTimeMultiplier *= (float)fit.TraceRateFactor;

        ParticleSystem.MainModule main = system.main;
        // World space so the trail is left behind as the weapon swings instead of moving with it.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
    }

    // Retargets a particle system onto the new weapon: its shape's scale, along the shape's own axes,
    // and its position, along the emitter's axes at donorRotation, are stretched by the fit, and its
    // rate is scaled by the fit's rate factor.
    private static void Stretch(ParticleSystem system, Quaternion donorRotation, DonorFit fit)
    {
        ParticleSystem.ShapeModule shape = system.shape;
        // The shape's scale lies along the shape's axes, which are the emitter's axes turned by
        // the shape's own rotation; its position lies along the emitter's axes only.
        Quaternion rotation = donorRotation * Quaternion.Euler(shape.rotation);

        shape.scale = Vector3.Scale(shape.scale, Along(rotation, fit));
        shape.position = Vector3.Scale(shape.position, Along(donorRotation, fit));

        ParticleSystem.EmissionModule emission = system.emission;
        emission.rateOverTimeMultiplier *= (float)fit.RateFactor;
    }

    // Each of the three axes, in order, through the fit.
    private static Vector3 Along(Quaternion rotation, DonorFit fit)
    {
        return new Vector3(
            (float)fit.EmitterStretch(FromUnity(rotation * Vector3.right)),
            (float)fit.EmitterStretch(FromUnity(rotation * Vector3.up)),
            (float)fit.EmitterStretch(FromUnity(rotation * Vector3.forward)));
    }

    private static Vector3 ToUnity(DonorV3 v)
    {
        return new Vector3((float)v.X, (float)v.Y, (float)v.Z);
    }

    private static DonorV3 FromUnity(Vector3 v)
    {
        return new DonorV3(v.x, v.y, v.z);
    }
}
