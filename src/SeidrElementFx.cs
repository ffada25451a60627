/*
 * Dresses a blade with looping particle effects, plus animated arc lines for the lightning look,
 * all created as children of a container transform. Build picks a fixed Profile for the look and
 * measures the blade length from the mesh renderer or from the donor fit's first axis. Every
 * speed, size and drift in the profile is multiplied by that length, so the effect scales with the
 * blade. A glow system and a fainter, smaller sparks system then emit from the mesh, or from a box
 * along the blade when there is none. Each material that gets created is handed to a
 * SeidrOwnedMaterial on its host object.
 */
using UnityEngine;

namespace SeidrEnchanting
{
    internal static class SeidrElementFx
    {
        /// <summary>
        /// Nothing is built when the container or fit is null, when the look has no profile, or
        /// when the blade measures under 0.00001. Each check returns before any object is created.
        /// A second call adds another full set of children, since nothing here removes earlier
        /// ones.
        /// </summary>
        public static void Build(
            Transform container,
            DonorFit fit,
            string look,
            float level,
            MeshRenderer surface)
        {
            if (container == null || fit == null)
            {
                return;
            }

            Profile profile = For(look);
            if (profile == null)
            {
                return;
            }

            float blade = BladeLength(container, surface, fit);
            if (blade < 0.00001f)
            {
                return;
            }

            // Level maps linearly onto an emission factor clamped to 0..1: level 0 gives 0.45,
            // level 0.5 gives 0.825, and any level from about 0.734 up gives 1.
            float amount = Mathf.Clamp01(0.45f + level * 0.75f);
            ParticleSystem glow = BuildSystem(
                container,
                "SeidrGlow",
                profile,
                blade,
                amount,
                1f,
                surface,
                fit);

            if (glow != null)
            {
                // Sparks reuse the profile at 40% of the glow's rate and 0.55 of its speeds and
                // sizes, so Fire at amount 1 emits 36 sparks per second against 90.
                BuildSystem(
                    container,
                    "SeidrSparks",
                    profile,
                    blade,
                    amount * 0.4f,
                    0.55f,
                    surface,
                    fit);
            }

            if (look == DonorLooks.Lightning)
            {
                BuildArcs(container, profile, fit, surface, blade, level);
            }
        }

        /// <summary>
        /// Compares the look with string equality against the DonorLooks values; any other value,
        /// null included, yields null and makes Build stop. The profiles returned are shared static
        /// instances and are only read.
        /// </summary>
        private static Profile For(string look)
        {
            if (look == DonorLooks.Fire)
            {
                return Fire;
            }

            if (look == DonorLooks.Frost)
            {
                return Frost;
            }

            if (look == DonorLooks.Lightning)
            {
                return Lightning;
            }

            if (look == DonorLooks.Nature)
            {
                return Nature;
            }

            if (look == DonorLooks.Blood)
            {
                return Blood;
            }

            return null;
        }

        // The blade length is taken from the rendered mesh when there is one;
        // otherwise it falls back to the donor's own length along its length
        // axis (unit 0), mapped through the container matrix.
        private static float BladeLength(
            Transform container,
            MeshRenderer surface,
            DonorFit fit)
        {
            if (surface != null)
            {
                // Local bounds times the absolute world scale approximates the mesh's world size,
                // and the longest side is taken as the blade: bounds of 0.1 by 1.2 by 0.05 at
                // scale 0.5 give 0.6. A flat or empty mesh falls through to the donor length.
                Bounds localBounds = surface.localBounds;
                Vector3 scale = surface.transform.lossyScale;
                Vector3 meshSize = new Vector3(
                    localBounds.size.x * Mathf.Abs(scale.x),
                    localBounds.size.y * Mathf.Abs(scale.y),
                    localBounds.size.z * Mathf.Abs(scale.z));
                float meshAxis = Mathf.Max(
                    meshSize.x,
                    Mathf.Max(meshSize.y, meshSize.z));

                if (meshAxis > 0.00001f)
                {
                    return meshAxis;
                }
            }

            // The axis-0 size is multiplied by the length of the unit axis after the container
            // transform, so a container scaled by 2 doubles the result.
            float size = (float)fit.Target.Size(0);
            Vector3 bladeAxis = ToUnity(fit.Target.Unit(0));
            float scaleAlong = container.TransformVector(bladeAxis).magnitude;

            return size * scaleAlong;
        }

        /// <summary>
        /// Creates a child object reset to the container's origin, configures its modules and
        /// returns the system already playing.
        /// </summary>
        private static ParticleSystem BuildSystem(
            Transform container,
            string name,
            Profile profile,
            float blade,
            float amount,
            float sizeFactor,
            MeshRenderer surface,
            DonorFit fit)
        {
            GameObject host = new GameObject(name);
            host.transform.SetParent(container, false);
            host.transform.localPosition = Vector3.zero;
            host.transform.localRotation = Quaternion.identity;
            host.transform.localScale = Vector3.one;

            ParticleSystem ps = host.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.duration = 1f;
            // Play on awake stays off and Play is called last, so emission starts only after every
            // module holds its final values.
            main.playOnAwake = false;
            // Local simulation keeps particles moving with the container, and local scaling uses
            // only the host's unit scale, so the blade-scaled values below apply as they stand.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Local;
            SetLifetime(main, profile.LifeMin, profile.LifeMax);
            // A Fire glow on a 1.2 blade gets speeds of 0.12 to 0.408 and sizes of 0.036 to 0.09.
            SetSpeed(
                main,
                blade * profile.FlowMin * sizeFactor,
                blade * profile.FlowMax * sizeFactor);
            SetSize(
                main,
                blade * profile.SizeMin * sizeFactor,
                blade * profile.SizeMax * sizeFactor);
            main.startColor = new ParticleSystem.MinMaxGradient(
                profile.Edge,
                profile.Core);
            main.gravityModifier = new ParticleSystem.MinMaxCurve(profile.Gravity);
            main.maxParticles = 260;

            ParticleSystem.EmissionModule emission = ps.emission;
            // Fire at level 0 emits 40.5 glow particles per second; 260 caps how many are alive at
            // once.
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(profile.Rate * amount);

            ParticleSystem.ShapeModule shape = ps.shape;
            // Every profile here sets AlongEdge, so mesh emission uses edges; vertex colours are
            // ignored so the profile colours apply.
            if (surface != null)
            {
                shape.shapeType = ParticleSystemShapeType.MeshRenderer;
                shape.meshRenderer = surface;
                shape.meshShapeType = profile.AlongEdge
                    ? ParticleSystemMeshShapeType.Edge
                    : ParticleSystemMeshShapeType.Triangle;
                shape.useMeshColors = false;
            }
            else
            {
                // The box is blade-long on local z, and its cross-section is 40% of the fit's
                // axis-1 size but at least 4% of the blade: a Size(1) of 0.05 on a blade of 1
                // gives 0.04.
                shape.shapeType = ParticleSystemShapeType.Box;
                float width = Mathf.Max(
                    (float)fit.Target.Size(1) * 0.4f,
                    blade * 0.04f);
                shape.scale = new Vector3(width, width, blade);
            }

            shape.randomDirectionAmount = profile.Jitter;
            shape.position = Vector3.zero;
            shape.rotation = Vector3.zero;

            ParticleSystem.VelocityOverLifetimeModule velocity =
                ps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            // Each particle gets a random constant drift up to Drift times blade on x and z and
            // 60% of that on y; Fire on a blade of 1 drifts up to 0.05 and 0.03.
            float drift = profile.Drift * blade;
            velocity.x = new ParticleSystem.MinMaxCurve(-drift, drift);
            velocity.y = new ParticleSystem.MinMaxCurve(-drift * 0.6f, drift * 0.6f);
            velocity.z = new ParticleSystem.MinMaxCurve(-drift, drift);

            // Multiplies the start colour, shifting it from Edge towards Core while fading in and
            // out.
            ParticleSystem.ColorOverLifetimeModule color = ps.colorOverLifetime;
            color.enabled = true;
            color.color = new ParticleSystem.MinMaxGradient(
                Fade(profile.Edge, profile.Core));

            ParticleSystem.SizeOverLifetimeModule sizeLife = ps.sizeOverLifetime;
            sizeLife.enabled = true;
            sizeLife.size = new ParticleSystem.MinMaxCurve(
                1f,
                AnimationCurve.EaseInOut(0f, 0.45f, 1f, 1f));

            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.alignment = ParticleSystemRenderSpace.View;
            r.velocityScale = 0.08f;
            r.lengthScale = profile.Stretch;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;

            // A new material is made for every system; with no shader it is null, the renderer's
            // material is left as it was, and no SeidrOwnedMaterial is added.
            Material pm = SeidrVfx.Material(
                SeidrVfx.StreakTexture,
                profile.Core,
                profile.Additive);

            if (pm != null)
            {
                r.sharedMaterial = pm;
                host.AddComponent<SeidrOwnedMaterial>().Material = pm;
            }

            ps.Play();

            return ps;
        }

        /// <summary>
        /// Builds two arcs, or three when level exceeds 0.55, each with a 9-point world-space
        /// LineRenderer that a SeidrVoltageArc is set up with.
        /// </summary>
        private static void BuildArcs(
            Transform container,
            Profile profile,
            DonorFit fit,
            MeshRenderer surface,
            float blade,
            float level)
        {
            int count = level > 0.55f ? 3 : 2;
            for (int i = 0; i < count; i++)
            {
                GameObject host = new GameObject("SeidrArc" + i);
                host.transform.SetParent(container, false);
                host.transform.localPosition = Vector3.zero;
                host.transform.localRotation = Quaternion.identity;
                host.transform.localScale = Vector3.one;

                LineRenderer lr = host.AddComponent<LineRenderer>();
                lr.useWorldSpace = true;
                lr.positionCount = 9;
                // Each later arc is 22% thinner than the first and tapers to 35% at its end: on a
                // blade of 1, start widths are 0.014, 0.01092 and 0.00784.
                lr.startWidth = blade * 0.014f * (1f - i * 0.22f);
                lr.endWidth = lr.startWidth * 0.35f;
                lr.numCapVertices = 2;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.alignment = LineAlignment.View;

                Material am = SeidrVfx.Material(
                    SeidrVfx.SoftTexture,
                    profile.Core,
                    true);

                if (am != null)
                {
                    lr.sharedMaterial = am;
                    host.AddComponent<SeidrOwnedMaterial>().Material = am;
                }

                LocalSegment(
                    container,
                    surface,
                    fit,
                    i,
                    out Vector3 from,
                    out Vector3 to);
                // Sag is 28% of the arc length with a floor of 1% of the blade, so a segment of
                // 1.0 gives 0.28; the last argument rises by 0.02 per arc.
                float sag = Mathf.Max((to - from).magnitude * 0.28f, blade * 0.01f);

                host.AddComponent<SeidrVoltageArc>().Setup(
                    lr,
                    container,
                    from,
                    to,
                    sag,
                    9,
                    0.045f + i * 0.02f);
            }
        }

        /// <summary>
        /// Returns endpoints in the container's local space. Without a mesh, every index gets the
        /// same segment from the container origin along the donor's normalized axis 0, as long as
        /// its axis-0 size.
        /// </summary>
        private static void LocalSegment(
            Transform container,
            MeshRenderer surface,
            DonorFit fit,
            int index,
            out Vector3 from,
            out Vector3 to)
        {
            if (surface == null)
            {
                Vector3 axis = ToUnity(fit.Target.Unit(0)).normalized;
                float size = (float)fit.Target.Size(0);
                from = container.InverseTransformPoint(container.position);
                to = from + axis * size;
                return;
            }

            // The longest side of the world bounds picks a world axis, with ties going to x and
            // then y, and the segment spans that side through the centre.
            Bounds bounds = surface.bounds;
            Vector3 span = bounds.size;
            Vector3 dir = span.x >= span.y && span.x >= span.z
                ? Vector3.right
                : span.y >= span.z
                    ? Vector3.up
                    : Vector3.forward;
            float half = 0.5f * Mathf.Max(span.x, Mathf.Max(span.y, span.z));
            Vector3 c = bounds.center;
            Vector3 a = c - dir * half;
            Vector3 b = c + dir * half;
            Vector3 perp = Vector3.Cross(dir, Vector3.forward);

            // The cross product with forward is zero when the axis is forward itself, so world up
            // is used instead.
            if (perp.sqrMagnitude < 0.000001f)
            {
                perp = Vector3.Cross(dir, Vector3.up);
            }

            // Later arcs shift sideways by 50% and 65% of the half-length: for bounds of 0.1 by
            // 1.2 by 0.05 the axis is up and half is 0.6, so arc 1 moves 0.3 along world right.
            if (index > 0)
            {
                Vector3 shift = perp.normalized * (half * (0.35f + 0.15f * index));
                a += shift;
                b += shift;
            }

            from = container.InverseTransformPoint(a);
            to = container.InverseTransformPoint(b);
        }

        /// <summary>
        /// Stores a range as two constants from min/max to 1, with max as the multiplier, so the
        /// effective range is min to max. Max is raised to at least 0.000001 and min is clamped
        /// into 0..max: min 0.036 and max 0.09 become 0.4 to 1 times 0.09.
        /// </summary>
        private static void SetCurve(
            ref ParticleSystem.MinMaxCurve curve,
            ref float multiplier,
            float min,
            float max)
        {
            float safeMax = Mathf.Max(max, 0.000001f);
            float safeMin = Mathf.Clamp(min, 0f, safeMax);
            curve = new ParticleSystem.MinMaxCurve(safeMin / safeMax, 1f);
            multiplier = safeMax;
        }

        private static void SetSize(
            ParticleSystem.MainModule main,
            float min,
            float max)
        {
            // MainModule and MinMaxCurve are structs, so the values are copied out, changed and
            // assigned back for the system to take them.
            ParticleSystem.MinMaxCurve curve = main.startSize;
            float multiplier = main.startSizeMultiplier;
            SetCurve(ref curve, ref multiplier, min, max);
            main.startSize = curve;
            main.startSizeMultiplier = multiplier;
        }

        private static void SetSpeed(
            ParticleSystem.MainModule main,
            float min,
            float max)
        {
            ParticleSystem.MinMaxCurve curve = main.startSpeed;
            float multiplier = main.startSpeedMultiplier;
            SetCurve(ref curve, ref multiplier, min, max);
            main.startSpeed = curve;
            main.startSpeedMultiplier = multiplier;
        }

        private static void SetLifetime(
            ParticleSystem.MainModule main,
            float min,
            float max)
        {
            ParticleSystem.MinMaxCurve curve = main.startLifetime;
            float multiplier = main.startLifetimeMultiplier;
            SetCurve(ref curve, ref multiplier, min, max);
            main.startLifetime = curve;
            main.startLifetimeMultiplier = multiplier;
        }

        /// <summary>
        /// Alpha rises from 0 to full by 16% of the lifetime, holds until 55%, then falls back to
        /// 0.
        /// </summary>
        private static Gradient Fade(Color from, Color to)
        {
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(from, 0f),
                    new GradientColorKey(to, 1f),
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.16f),
                    new GradientAlphaKey(1f, 0.55f),
                    new GradientAlphaKey(0f, 1f),
                });

            return gradient;
        }

        private static Vector3 ToUnity(DonorV3 v)
        {
            return new Vector3((float)v.X, (float)v.Y, (float)v.Z);
        }

        /// <summary>
        /// Flow, Size and Drift are fractions of blade length, Rate is particles per second before
        /// the level amount, and lifetimes are in seconds.
        /// </summary>
        private sealed class Profile
        {
            public Color Core;
            public Color Edge;
            public float Rate;
            public float LifeMin;
            public float LifeMax;
            public float SizeMin;
            public float SizeMax;
            public float FlowMin;
            public float FlowMax;
            public float Drift;
            public float Gravity;
            public float Stretch;
            public bool Additive;
            public bool AlongEdge;
            public float Jitter;
        }

        /// <summary>
        /// Fire rises on negative gravity; Nature and Blood sink on positive gravity and use alpha
        /// rather than additive blending.
        /// </summary>
        private static readonly Profile Fire = new Profile
        {
            Core = new Color(1f, 0.86f, 0.45f, 1f),
            Edge = new Color(1f, 0.30f, 0.03f, 1f),
            Rate = 90f,
            LifeMin = 0.4f,
            LifeMax = 0.85f,
            SizeMin = 0.03f,
            SizeMax = 0.075f,
            FlowMin = 0.1f,
            FlowMax = 0.34f,
            Drift = 0.05f,
            Gravity = -0.05f,
            Stretch = 2.6f,
            Additive = true,
            AlongEdge = true,
            Jitter = 0.2f,
        };

        private static readonly Profile Frost = new Profile
        {
            Core = new Color(0.88f, 0.98f, 1f, 1f),
            Edge = new Color(0.30f, 0.70f, 1f, 1f),
            Rate = 55f,
            LifeMin = 0.7f,
            LifeMax = 1.4f,
            SizeMin = 0.024f,
            SizeMax = 0.06f,
            FlowMin = 0.04f,
            FlowMax = 0.16f,
            Drift = 0.035f,
            Gravity = 0.02f,
            Stretch = 1.8f,
            Additive = true,
            AlongEdge = true,
            Jitter = 0.14f,
        };

        private static readonly Profile Lightning = new Profile
        {
            Core = new Color(0.82f, 0.94f, 1f, 1f),
            Edge = new Color(0.26f, 0.58f, 1f, 1f),
            Rate = 70f,
            LifeMin = 0.12f,
            LifeMax = 0.3f,
            SizeMin = 0.016f,
            SizeMax = 0.04f,
            FlowMin = 0.25f,
            FlowMax = 0.75f,
            Drift = 0.1f,
            Gravity = 0f,
            Stretch = 3.4f,
            Additive = true,
            AlongEdge = true,
            Jitter = 0.26f,
        };

        private static readonly Profile Nature = new Profile
        {
            Core = new Color(0.7f, 1f, 0.6f, 0.98f),
            Edge = new Color(0.14f, 0.58f, 0.24f, 0.95f),
            Rate = 34f,
            LifeMin = 0.95f,
            LifeMax = 1.9f,
            SizeMin = 0.028f,
            SizeMax = 0.07f,
            FlowMin = 0.03f,
            FlowMax = 0.12f,
            Drift = 0.04f,
            Gravity = 0.05f,
            Stretch = 1.6f,
            Additive = false,
            AlongEdge = true,
            Jitter = 0.16f,
        };

        private static readonly Profile Blood = new Profile
        {
            Core = new Color(1f, 0.34f, 0.28f, 0.98f),
            Edge = new Color(0.40f, 0.02f, 0.04f, 0.95f),
            Rate = 44f,
            LifeMin = 0.6f,
            LifeMax = 1.2f,
            SizeMin = 0.022f,
            SizeMax = 0.055f,
            FlowMin = 0.05f,
            FlowMax = 0.18f,
            Drift = 0.045f,
            Gravity = 0.12f,
            Stretch = 2f,
            Additive = false,
            AlongEdge = true,
            Jitter = 0.18f,
        };
    }
}
