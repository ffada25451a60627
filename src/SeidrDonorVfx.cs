/*
 * Builds a weapon's elemental visual effect from particle and light blocks taken from another game
 * item's prefab (the donor), fitted onto the held weapon's model, or builds the mod's own element
 * effect when that setting is on. TryBuild picks a style through DonorLooks and finds the held
 * model's attach node. It measures both models into DonorFrame objects, joins them with a
 * DonorFit, and then either hands the fit to SeidrElementFx or copies each donor part through
 * DonorCopier and tunes the copied particles and lights. Donors, availability answers and logged
 * keys live in static collections until Clear is called.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeidrEnchanting
{
    // Эффект оружия-донора вместо общих искр этого мода. Блоки эффекта берутся из
    // ОРИГИНАЛЬНОЙ модели донора и пересобираются на модели цели.
    // Доноры для стиля выбираются через DonorLooks.
    internal static class SeidrDonorVfx
    {
        /// <summary>
        /// Name of the child object that holds built effects; FindParts and IsSkipped ignore nodes
        /// with this name, so an effect already on a model is neither copied as a donor part nor
        /// measured as mesh.
        /// </summary>
        public const string ContainerName = "SeidrDonorVfx";

        /// <summary>
        /// Cached description of one donor prefab: the attach transform read from the prefab, its
        /// measured frame, and the effect nodes found under it.
        /// </summary>
        private sealed class Donor
        {
            public string Name;
            public DonorKind Kind;
            public Transform Model;        // attach донора; дерево не трогаем
            /// <summary>
            /// Measured by ModelFrameOf in the attach node's local space, with the donor's own kind
            /// deciding the head sign.
            /// </summary>
            public DonorFrame Frame;
            public List<Transform> Parts;  // блоки эффекта оригинала
        }

        /// <summary>
        /// Keyed by prefab name; a null value is stored for a name that could not be read, so a
        /// failed donor is read only once.
        /// </summary>
        private static readonly Dictionary<string, Donor> Donors = new Dictionary<string, Donor>();
        /// <summary>
        /// Keyed by style; holds the answer of IsAvailable, including negative answers.
        /// </summary>
        private static readonly Dictionary<string, bool> Available = new Dictionary<string, bool>();
        private static readonly HashSet<string> Logged = new HashSet<string>();

        /// <summary>
        /// After this, the next lookup reads prefabs from ObjectDB again and every LogOnce message
        /// can print again.
        /// </summary>
        public static void Clear()
        {
            Donors.Clear();
            Available.Clear();
            Logged.Clear();
        }

        /// <summary>
        /// Returns true only when a container was built and added to owned; every false return
        /// happens before the container is created, so the host is left unchanged.
        /// </summary>
        public static bool TryBuild(GameObject host, ItemDrop.ItemData item, SeidrData data,
            Bonuses bonuses, float levelFraction, List<GameObject> owned)
        {
            if (host == null || item == null || data == null || owned == null)
            {
                return false;
            }
            if (Settings.UseDonorVfx == null || !Settings.UseDonorVfx.Value)
            {
                return false;
            }
            var look = DonorLooks.PickLook(data, bonuses);
            if (look == null)
            {
                return false;
            }
            var kind = DonorWeaponKinds.KindOf(item);
            if (kind == DonorKind.None)
            {
                return false;
            }
            var model = HeldModel(host.transform);
            if (model == null)
            {
                LogOnce("model:" + item.m_shared.m_name,
                    "[VFX] " + item.m_shared.m_name + ": не найден узел attach, остаются процедурные частицы.");
                return false;
            }
            // donor may be null from here on; that is accepted only when the own system is on,
            // because that system builds from the target frame alone.
            var donor = DonorFor(look, kind);
            bool own = Settings.UseOwnVfx != null && Settings.UseOwnVfx.Value;
            if (donor == null && !own)
            {
                LogOnce("miss:" + look + ":" + kind,
                    "[VFX] " + look + "/" + kind + ": донор не найден, остаются процедурные частицы.");
                return false;
            }
            DonorFrame target;
            MeshFilter mainFilter;
            // Fails when the held model has no mesh outside skipped nodes; the out values are then
            // unused.
            if (!ModelFrameOf(model, kind, out target, out mainFilter))
            {
                LogOnce("frame:" + item.m_shared.m_name,
                    "[VFX] " + item.m_shared.m_name + ": не удалось измерить модель оружия.");
                return false;
            }
            var targetMesh = mainFilter != null ? mainFilter.GetComponent<MeshRenderer>() : null;
            double targetStart = DonorWeaponKinds.EffectStart(kind);
            // With a donor, the fit maps the donor frame onto the target frame, pairing the donor
            // kind's game effect start with the target kind's start; without one, the target frame
            // is fitted onto itself.
            var fit = donor != null
                ? new DonorFit(donor.Frame, target,
                    DonorWeaponKinds.GameEffectStart(donor.Kind), targetStart)
                : new DonorFit(target, target, targetStart, targetStart);

            // The container sits at zero local offset, rotation and unit scale under the attach
            // node, so it shares the space in which both frames were measured.
            var container = new GameObject(ContainerName);
            container.transform.SetParent(model, false);
            container.transform.localPosition = Vector3.zero;
            container.transform.localRotation = Quaternion.identity;
            container.transform.localScale = Vector3.one;

            // Визуал своей системы
            if (own)
            {
                // This branch returns before donor copying, particle tuning, light dimming and
                // Confine, so none of those adjustments apply to the own system.
                SeidrElementFx.Build(container.transform, fit, look, levelFraction, targetMesh);
                owned.Add(container);
                LogOnce("own:" + look + ":" + kind,
                    "[VFX] " + item.m_shared.m_name + " <- своя система (" + look + "/" + kind + ")", false);
                return true;
            }

            double rateBoost = DonorLooks.RateBoost(look);
            double ringRate = DonorLooks.RingRate(look);
            double ringLife = DonorLooks.RingLife(look);
            // donor cannot be null here, since a null donor is only let through when own is set,
            // and that case has returned above.
            for (int i = 0; i < donor.Parts.Count; i++)
            {
                if (donor.Parts[i] == null)
                {
                    continue;
                }
                // The last argument is true only for the Lightning style.
                DonorCopier.Copy(donor.Parts[i], donor.Model, container.transform, fit,
                    targetMesh, rateBoost, ringRate, ringLife, look == DonorLooks.Lightning);
            }

            // levelFraction is clamped to 0..1 and mapped linearly: 0.5 gives 0.72 + 0.46 × 0.5 =
            // 0.95, and any value at or above 1 gives 1.18.
            var levelF = Mathf.Lerp(0.72f, 1.18f, Mathf.Clamp01(levelFraction));
            var sizeF = DonorLooks.SizeFactor(look);
            var densityF = DonorLooks.DensityFactor(look);
            var lifeF = DonorLooks.LifeFactor(look);
            var maxSize = DonorLooks.ParticleSizeCap(look);
            // The largest absolute world scale axis converts the particle sizes, which are in
            // local units, to world units for the cap check; a collapsed scale falls back to 1.
            var world = container.transform.lossyScale;
            float sizeScale = Mathf.Max(Mathf.Abs(world.x),
                Mathf.Max(Mathf.Abs(world.y), Mathf.Abs(world.z)));
            if (sizeScale < 1e-6f)
            {
                sizeScale = 1f;
            }
            // Inactive systems are included, so every system copied under the container is tuned.
            var systems = container.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
                if (systems[i] == null)
                {
                    continue;
                }
                var emission = systems[i].emission;
                emission.rateOverTimeMultiplier *= levelF * densityF;
                var main = systems[i].main;
                main.startSizeMultiplier *= sizeF;
                // The size is the mean start size, which already carries the multiplier, turned
                // into world units by sizeScale. Example: 0.3 × 1 = 0.3 against a cap of 0.15
                // halves the multiplier.
                float size = Mean(main.startSize) * sizeScale;
                if (size > maxSize && size > 1e-6f)
                {
                    main.startSizeMultiplier *= maxSize / size;
                }
                // Speed follows the size factor. Lifetime is scaled by Lerp(0.75, 1, sizeF) ×
                // lifeF; Lerp clamps, so sizeF 0.5 gives 0.875 and any sizeF of 1 or more gives 1.
                main.startSpeedMultiplier *= sizeF;
                main.startLifetimeMultiplier *= Mathf.Lerp(0.75f, 1f, sizeF) * lifeF;
                // Passing true also plays child systems.
                systems[i].Play(true);
            }

            var lights = container.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < lights.Length; i++)
            {
                if (lights[i] == null)
                {
                    continue;
                }
                // Copied lights keep three quarters of their range and about a third of their
                // intensity.
                lights[i].range *= 0.75f;
                lights[i].intensity *= 0.35f;
            }

            // Confine runs after the size and speed multipliers above, so it reads the already
            // tuned speeds.
            Confine(container.transform, target);
            owned.Add(container);
            LogOnce("built:" + look + ":" + kind,
                "[VFX] " + item.m_shared.m_name + " <- " + donor.Name + " (" + look + "/" + kind
                + ", частиц " + systems.Length + ")", false);
            return true;
        }

        // Ограничиваем то, что частица реально проходит: скорость и вытягивание сжимаются
        // так, чтобы пройденный путь был сопоставим с длиной модели цели.
        private static void Confine(Transform container, DonorFrame target)
        {
            // Allowed travel is 45% of the target's size on frame axis 0, at least 0.12: a size of
            // 1.6 gives 0.72, and 0.2 gives 0.09, raised to 0.12.
            float travel = Mathf.Max(0.12f, (float)target.Size(0) * 0.45f);
            foreach (var system in container.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (system == null)
                {
                    continue;
                }
                var main = system.main;
                float speed = Mean(main.startSpeed);
                float life = Mean(main.startLifetime);
                // Speed is reduced when speed × lifetime exceeds travel: speed 4 and life 0.5 give
                // path 2, so against 0.72 the speed multiplier is scaled by 0.36. Infinite or
                // non-positive lifetimes skip this step.
                if (!float.IsInfinity(life) && speed > 0f && life > 0f)
                {
                    float path = speed * life;
                    if (path > travel)
                    {
                        main.startSpeedMultiplier *= travel / path;
                    }
                }
                var velocity = system.velocityOverLifetime;
                if (!velocity.enabled)
                {
                    continue;
                }
                // The magnitudes of the z and radial velocity are added, and both multipliers are
                // scaled by the same factor so their ratio is kept.
                float stretch = Mathf.Abs(Mean(velocity.z)) + Mathf.Abs(Mean(velocity.radial));
                if (stretch <= 0f || float.IsInfinity(life) || life <= 0f)
                {
                    continue;
                }
                float total = stretch * life;
                if (total > travel)
                {
                    float scale = travel / total;
                    velocity.zMultiplier *= scale;
                    velocity.radialMultiplier *= scale;
                }
            }
        }

        /// <summary>
        /// Constant mode returns the value and TwoConstants the midpoint (2 and 4 give 3); for
        /// curve modes only curveMultiplier is returned, the curve's scale rather than its average
        /// over time.
        /// </summary>
        private static float Mean(ParticleSystem.MinMaxCurve curve)
        {
            switch (curve.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    return curve.constant;
                case ParticleSystemCurveMode.TwoConstants:
                    return (curve.constantMin + curve.constantMax) / 2f;
                default:
                    return curve.curveMultiplier;
            }
        }

        // Есть ли донор для стиля (результат кэшируется).
        public static bool IsAvailable(string look)
        {
            bool answer;
            if (Available.TryGetValue(look, out answer))
            {
                return answer;
            }
            // The lookup uses DonorKind.None. The answer is cached even when false, so it stays
            // false until Clear.
            answer = DonorFor(look, DonorKind.None) != null;
            Available[look] = answer;
            if (!answer)
            {
                LogOnce("look:" + look,
                    "Донор для визуала " + look + " не найден — останутся процедурные частицы.");
            }
            return answer;
        }

        public static void LogAvailability()
        {
            // For each of the five styles, logs availability and then every kind that has a donor,
            // with its name and part count. Looping over all DonorKind values can read prefabs and
            // log missing-donor warnings.
            var looks = new[] { DonorLooks.Fire, DonorLooks.Frost, DonorLooks.Lightning, DonorLooks.Nature, DonorLooks.Blood };
            for (int i = 0; i < looks.Length; i++)
            {
                bool ready = IsAvailable(looks[i]);
                var parts = new List<string>();
                foreach (DonorKind kind in System.Enum.GetValues(typeof(DonorKind)))
                {
                    var donor = DonorFor(looks[i], kind);
                    if (donor != null)
                    {
                        parts.Add(kind + "=" + donor.Name + "(" + donor.Parts.Count + ")");
                    }
                }
                Plugin.Log.LogInfo("[VFX] " + looks[i] + ": " + (ready ? "есть" : "нет")
                    + " " + string.Join(", ", parts));
            }
        }

        /// <summary>
        /// Names are tried in the order DonorLooks returns them; the first one that reads
        /// successfully wins.
        /// </summary>
        private static Donor DonorFor(string look, DonorKind kind)
        {
            var names = DonorLooks.DonorsFor(look, kind);
            for (int i = 0; i < names.Count; i++)
            {
                var donor = GetDonor(names[i]);
                if (donor != null)
                {
                    return donor;
                }
            }
            return null;
        }

        private static Donor GetDonor(string name)
        {
            Donor donor;
            if (Donors.TryGetValue(name, out donor))
            {
                return donor;
            }
            // A null result is cached as well, including one caused by ObjectDB not being ready
            // yet, and it stays cached until Clear.
            donor = ReadDonor(name);
            Donors[name] = donor;
            if (donor == null)
            {
                LogOnce("donor:" + name, "Оружие-донор " + name + " не найдено в этой версии игры.");
            }
            return donor;
        }

        private static Donor ReadDonor(string name)
        {
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            var model = prefab != null ? prefab.transform.Find("attach") : null;
            if (drop == null || model == null)
            {
                return null;
            }
            var shared = drop.m_itemData.m_shared;
            // The donor's kind comes from its item type, skill type and name, not from the weapon
            // being dressed.
            var kind = DonorWeaponKinds.KindOf(shared.m_itemType, shared.m_skillType, name);
            DonorFrame frame;
            MeshFilter main;
            if (!ModelFrameOf(model, kind, out frame, out main))
            {
                return null;
            }
            var parts = new List<Transform>();
            FindParts(model, parts);
            // A prefab with no effect nodes under attach is not a usable donor.
            if (parts.Count == 0)
            {
                return null;
            }
            return new Donor { Name = name, Kind = kind, Model = model, Frame = frame, Parts = parts };
        }

        // Ищем узел attach (или attach_skin) на корне, среди детей и глубже; если его
        // нет, берем узел с самым крупным мешем.
        private static Transform HeldModel(Transform root)
        {
            if (root == null)
            {
                return null;
            }
            // Search order: the root itself, then direct children, then any descendant in
            // hierarchy order. The fallback compares mesh bounds diagonals in mesh-local units,
            // ignoring scale, and returns null when no mesh exists.
            if (root.name == "attach" || root.name == "attach_skin")
            {
                return root;
            }
            foreach (Transform child in root)
            {
                if (child.name == "attach" || child.name == "attach_skin")
                {
                    return child;
                }
            }
            var all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].name == "attach" || all[i].name == "attach_skin")
                {
                    return all[i];
                }
            }
            Transform best = null;
            double bestSize = 0.0;
            var filters = root.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                if (filters[i].sharedMesh == null)
                {
                    continue;
                }
                double size = filters[i].sharedMesh.bounds.size.magnitude;
                if (size > bestSize)
                {
                    bestSize = size;
                    best = filters[i].transform;
                }
            }
            return best;
        }

        // Узлы с частицами или светом, но без мешей, — блоки эффекта; узлы с мешами
        // обходятся глубже.
        private static void FindParts(Transform t, List<Transform> parts)
        {
            foreach (Transform child in t)
            {
                if (child.name == "UpgraderGlow" || child.name == "equiped"
                    || child.name == ContainerName)
                {
                    continue;
                }
                // Subtrees without particles or lights are dropped. A subtree with no meshes is
                // taken whole as one part; otherwise only its children are searched, so components
                // on the mesh-bearing node itself are not collected.
                if (child.GetComponentsInChildren<ParticleSystem>(true).Length == 0
                    && child.GetComponentsInChildren<Light>(true).Length == 0)
                {
                    continue;
                }
                if (child.GetComponentsInChildren<MeshFilter>(true).Length == 0)
                {
                    parts.Add(child);
                    continue;
                }
                FindParts(child, parts);
            }
        }

        // Рамка модели в локальной системе attach: углы габаритов всех мешей и оси
        // меша с самой длинной стороной.
        private static bool ModelFrameOf(Transform model, DonorKind kind,
            out DonorFrame frame, out MeshFilter main)
        {
            frame = null;
            main = null;
            var corners = new List<DonorV3>();
            DonorV3[] axes = null;
            double[] mainSize = null;
            double mainLength = -1.0;
            // relative maps a mesh's local space into the attach node's space. The attach node's
            // own transform drops out, so frames of prefab and held models are comparable.
            var basis = model.worldToLocalMatrix;
            var filters = model.GetComponentsInChildren<MeshFilter>(true);
            for (int m = 0; m < filters.Length; m++)
            {
                var filter = filters[m];
                if (filter.sharedMesh == null || IsSkipped(filter.transform, model))
                {
                    continue;
                }
                var relative = basis * filter.transform.localToWorldMatrix;
                var b = filter.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the sign on x, y and z: i = 5 gives (+x, -y, +z),
                    // so all eight box corners are visited.
                    var p = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f,
                            (i & 4) == 0 ? -1f : 1f));
                    var w = relative.MultiplyPoint3x4(p);
                    corners.Add(new DonorV3(w.x, w.y, w.z));
                }
                var meshAxes = new DonorV3[3];
                var size = new double[3];
                for (int a = 0; a < 3; a++)
                {
                    var v = (Vector3)relative.GetColumn(a);
                    meshAxes[a] = new DonorV3(v.x, v.y, v.z);
                    // Each column of relative is that mesh axis in attach space, including scale,
                    // so size is the full extent times that scale: extent 0.5 at scale 2 gives 2.
                    size[a] = 2f * b.extents[a] * v.magnitude;
                }
                double length = System.Math.Max(System.Math.Max(size[0], size[1]), size[2]);
                // The mesh with the longest side supplies the axes, sizes and main filter, and
                // ties keep the earlier mesh. Corners, however, come from every mesh. Starting at
                // -1 lets even a zero-size mesh qualify.
                if (length > mainLength)
                {
                    mainLength = length;
                    axes = meshAxes;
                    mainSize = size;
                    main = filter;
                }
            }
            if (axes == null)
            {
                return false;
            }
            frame = new DonorFrame(axes, mainSize, DonorWeaponKinds.HeadSign(kind), corners);
            return true;
        }

        // Читаемый меш годится сразу; для нечитаемого ищем ParticleSystem в UpgraderGlow,
        // у которой он уже задан мешем формы эмиттера.
        private static bool CanEmitFrom(Transform model, MeshFilter main)
        {
            var mesh = main != null ? main.sharedMesh : null;
            if (mesh == null)
            {
                return false;
            }
            if (mesh.isReadable)
            {
                return true;
            }
            var glow = model.Find("UpgraderGlow");
            if (glow == null)
            {
                return false;
            }
            foreach (var system in glow.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (system.shape.mesh == mesh)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsSkipped(Transform t, Transform model)
        {
            // Walks from the mesh up to, but not including, the model, so the model node's own
            // name never causes a skip.
            for (; t != null && t != model; t = t.parent)
            {
                if (t.name == "UpgraderGlow" || t.name == "equiped" || t.name == ContainerName)
                {
                    return true;
                }
            }
            return false;
        }

        private static void LogOnce(string key, string message, bool warning = true)
        {
            // HashSet.Add returns false for a key already present, so each key prints once until
            // Clear; messages are warnings unless warning is false.
            if (!Logged.Add(key))
            {
                return;
            }
            if (warning)
            {
                Plugin.Log.LogWarning(message);
                return;
            }
            Plugin.Log.LogInfo(message);
        }
    }
}
