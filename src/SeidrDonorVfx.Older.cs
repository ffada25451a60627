/*
 * Attaches visual effects copied from existing game item prefabs ("donors") to a held weapon
 * model. TryBuild picks a look, resolves a donor through the prefab list from DonorLooks, and
 * measures both the donor and the target into frames with ModelFrameOf. It then hands each donor
 * effect part to DonorCopier under a new container, and scales the copied particles and lights.
 * Donor reads and per-look availability are cached in static dictionaries, and null results are
 * cached too. Clear empties those caches and the set of logged keys, so later lookups and warnings
 * run again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SeidrEnchanting
{
    internal static class SeidrDonorVfx
    {
        /// <summary>
        /// The created container gets this name. FindParts and IsSkipped skip nodes with this name,
        /// so effects already built onto a model are never measured or copied again as donor parts.
        /// </summary>
        public const string ContainerName = "SeidrDonorVfx";

        /// <summary>
        /// Measured result of a donor prefab's "attach" node. Kind comes from its item data, Frame
        /// from its meshes, and Parts holds the effect subtrees to copy.
        /// </summary>
        private sealed class Donor
        {
            public string Name;
            public DonorKind Kind;
            public Transform Model;
            public DonorFrame Frame;
            public List<Transform> Parts;           // видимые эффекты модели
        }

        /// <summary>
        /// Keyed by prefab name. A null value means the prefab was already tried and could not be
        /// read, so it is not read again.
        /// </summary>
        private static readonly Dictionary<string, Donor> Donors = new Dictionary<string, Donor>();
        /// <summary>
        /// Keyed by look. Holds the result of DonorFor with DonorKind.None.
        /// </summary>
        private static readonly Dictionary<string, bool> Available = new Dictionary<string, bool>();
        /// <summary>
        /// Holds the keys already passed to LogOnce. Each key is written at most once until Clear.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();

        public static void Clear()
        {
            Donors.Clear();
            Available.Clear();
            Logged.Clear();
        }

        /// <summary>
        /// Returns false without creating anything if an input is missing, the setting is off, no
        /// look or item kind applies, or the model, donor or frame cannot be found. On success it
        /// adds exactly one container to owned.
        /// </summary>
        public static bool TryBuild(GameObject host, ItemDrop.ItemData item, SeidrData data, Bonuses bonuses, float levelFraction, List<GameObject> owned)
        {
            if (host == null || item == null || data == null || owned == null) return false;
            if (Settings.UseDonorVfx == null || !Settings.UseDonorVfx.Value) return false;
            string look = DonorLooks.PickLook(data, bonuses);
            if (look == null) return false;
            DonorKind itemKind = DonorWeaponKinds.KindOf(item);
            if (itemKind == DonorKind.None) return false;

            Transform model = HeldModel(host.transform);
            if (model == null)
            {
                LogOnce("model:" + item.m_shared.m_name,
                    "[VFX] " + item.m_shared.m_name + ": не найден узел attach, остаются процедурные частицы.");
                return false;
            }
            Donor donor = DonorFor(look, itemKind);
            if (donor == null)
            {
                LogOnce("miss:" + look + ":" + itemKind,
                    "[VFX] " + look + "/" + itemKind + ": донор не найден, остаются процедурные частицы.");
                return false;
            }
            if (!ModelFrameOf(model, itemKind, out var frame, out var mainMesh))
            {
                LogOnce("frame:" + item.m_shared.m_name,
                    "[VFX] " + item.m_shared.m_name + ": не удалось измерить модель оружия.");
                return false;
            }
            // A MeshRenderer is passed only when the main mesh is readable, or when an
            // UpgraderGlow particle system already uses it as its shape mesh. Otherwise null is
            // passed.
            MeshRenderer meshFilter = CanEmitFrom(model, mainMesh) ? mainMesh.GetComponent<MeshRenderer>() : null;
            // Combines the donor and target frames with the effect-start values for each kind, so
            // DonorCopier can map donor positions onto the target.
            DonorFit fit = new DonorFit(donor.Frame, frame, DonorWeaponKinds.GameEffectStart(donor.Kind),
                DonorWeaponKinds.EffectStart(itemKind));

            GameObject container = new GameObject(ContainerName);
            // Parenting with worldPositionStays false and identity local values puts the container
            // in the model's local space. ModelFrameOf measured the target frame in that same
            // space.
            container.transform.SetParent(model, false);
            container.transform.localPosition = Vector3.zero;
            container.transform.localRotation = Quaternion.identity;
            container.transform.localScale = Vector3.one;
            double boost = DonorLooks.RateBoost(look);
            double ringRate = DonorLooks.RingRate(look);
            double ringLife = DonorLooks.RingLife(look);
            for (int i = 0; i < donor.Parts.Count; i++)
            {
                if (donor.Parts[i] == null) continue;
                DonorCopier.Copy(donor.Parts[i], donor.Model, container.transform, fit, meshFilter, boost, ringRate, ringLife);
            }
            // levelFraction is clamped to 0..1. For example, 0.5 gives 0.72 + 0.46 × 0.5 = 0.95.
            // Only the emission rate uses this value.
            float scale = Mathf.Lerp(0.72f, 1.18f, Mathf.Clamp01(levelFraction));
            float sizeFactor = DonorLooks.SizeFactor(look);
            float densityFactor = DonorLooks.DensityFactor(look);
            // Passing true includes inactive children, so every particle system copied into the
            // container is adjusted.
            ParticleSystem[] burstParticles = container.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < burstParticles.Length; i++)
            {
                if (burstParticles[i] == null) continue;
                ParticleSystem.EmissionModule em = burstParticles[i].emission;
                em.rateOverTimeMultiplier *= scale * densityFactor;
                ParticleSystem.MainModule main = burstParticles[i].main;
                main.startSizeMultiplier *= sizeFactor;
                main.startSpeedMultiplier *= sizeFactor;
                // Mathf.Lerp clamps sizeFactor to 0..1 here. A sizeFactor of 0.5 gives 0.875 ×
                // lifetime, and any value of 1 or more leaves the lifetime unchanged.
                main.startLifetimeMultiplier *= Mathf.Lerp(0.75f, 1.00f, sizeFactor);
                // Play(true) also starts child systems.
                burstParticles[i].Play(true);
            }
            Light[] lights = container.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < lights.Length; i++)
            {
                if (lights[i] == null) continue;
                // Copied lights keep 75% of their range and 35% of their intensity.
                lights[i].range *= 0.75f;
                lights[i].intensity *= 0.35f;
            }
            owned.Add(container);
            // Logged as info, once per look and kind pair, so later builds of the same pair stay
            // silent.
            LogOnce("built:" + look + ":" + itemKind,
                "[VFX] " + item.m_shared.m_name + " <- " + donor.Name + " (" + look + "/" + itemKind + ", частиц " + burstParticles.Length + ")", false);
            return true;
        }

        /// <summary>
        /// The answer is cached per look, so later calls for that look return the cached result.
        /// </summary>
        public static bool IsAvailable(string look)
        {
            if (Available.TryGetValue(look, out bool known)) return known;
            known = DonorFor(look, DonorKind.None) != null;
            Available[look] = known;
            if (!known)
                LogOnce("look:" + look, "Донор для визуала " + look + " не найден — останутся процедурные частицы.");
            return known;
        }

        public static void LogAvailability()
        {
            // Checks a fixed set of five looks. For each look it logs availability and every
            // DonorKind that resolves, with its donor name and part count. These calls also fill
            // the caches.
            string[] looks = { "Dyrnwyn", "Frostfire", "Storming", "Primal", "Bleeding" };
            for (int i = 0; i < looks.Length; i++)
            {
                bool ok = IsAvailable(looks[i]);
                List<string> resolved = new List<string>();
                foreach (DonorKind kind in System.Enum.GetValues(typeof(DonorKind)))
                {
                    Donor donor = DonorFor(looks[i], kind);
                    if (donor != null) resolved.Add(kind + "=" + donor.Name + "(" + donor.Parts.Count + ")");
                }
                Plugin.Log.LogInfo("[VFX] " + looks[i] + ": " + (ok ? "есть" : "нет") + " " + string.Join(", ", resolved));
            }
        }

        /// <summary>
        /// The first prefab in the DonorLooks order that reads as a valid donor wins. An empty list
        /// gives null.
        /// </summary>
        private static Donor DonorFor(string look, DonorKind kind)
        {
            List<string> prefabs = DonorLooks.DonorsFor(look, kind);
            for (int i = 0; i < prefabs.Count; i++)
            {
                Donor donor = GetDonor(prefabs[i]);
                if (donor != null) return donor;
            }
            return null;
        }

        /// <summary>
        /// Each name is read from ObjectDB only once. A failed read is logged once and cached as
        /// null.
        /// </summary>
        private static Donor GetDonor(string name)
        {
            if (Donors.TryGetValue(name, out Donor cached)) return cached;
            cached = ReadDonor(name);
            Donors[name] = cached;
            if (cached == null)
                LogOnce("donor:" + name, "Оружие-донор " + name + " не найдено в этой версии игры.");
            return cached;
        }

        /// <summary>
        /// A donor needs an ObjectDB instance, an ItemDrop, a direct child named "attach", a
        /// measurable frame and at least one effect part. If any of these is missing, the result is
        /// null.
        /// </summary>
        private static Donor ReadDonor(string name)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            Transform model = prefab != null ? prefab.transform.Find("attach") : null;
            if (drop == null || model == null) return null;
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            DonorKind kind = DonorWeaponKinds.KindOf(shared.m_itemType, shared.m_skillType, name);
            if (!ModelFrameOf(model, kind, out var frame, out _)) return null;
            List<Transform> parts = new List<Transform>();
            FindParts(model, parts);
            if (parts.Count == 0) return null;
            return new Donor { Name = name, Kind = kind, Model = model, Frame = frame, Parts = parts };
        }

        /// <summary>
        /// Searches in order: the root itself, then its direct children, then the whole hierarchy
        /// including inactive nodes, for "attach" or "attach_skin". If none is found it falls back
        /// to the largest mesh. That returns null when no mesh has a nonzero bounds diagonal.
        /// </summary>
        private static Transform HeldModel(Transform root)
        {
            if (root == null) return null;
            if (root.name == "attach" || root.name == "attach_skin") return root;
            foreach (Transform child in root)
                if (child.name == "attach" || child.name == "attach_skin") return child;
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == "attach" || t.name == "attach_skin") return t;
            // Запасной вариант — узел самого крупного меша.
            Transform best = null;
            double bestSize = 0d;
            foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                // Size is the bounds diagonal in the mesh's own local units. Transform scale is
                // ignored.
                double size = mf.sharedMesh.bounds.size.magnitude;
                if (size > bestSize) { bestSize = size; best = mf.transform; }
            }
            return best;
        }

        /// <summary>
        /// Subtrees with no particle systems or lights are dropped. An effect subtree without
        /// meshes is taken whole. One that contains a mesh is searched deeper, so only the effect
        /// nodes inside it are collected and the mesh is not.
        /// </summary>
        private static void FindParts(Transform t, List<Transform> parts)
        {
            foreach (Transform child in t)
            {
                if (child.name == "UpgraderGlow" || child.name == "equiped" || child.name == ContainerName) continue;
                if (child.GetComponentsInChildren<ParticleSystem>(true).Length == 0
                    && child.GetComponentsInChildren<Light>(true).Length == 0)
                    continue;
                if (child.GetComponentsInChildren<MeshFilter>(true).Length == 0)
                    parts.Add(child);
                else
                    FindParts(child, parts);
            }
        }

        /// <summary>
        /// Fills members with the eight bounds corners of every non-skipped mesh, expressed in the
        /// model's local space. The reference mesh is the one with the largest scaled extent along
        /// any axis. frame is built from its axes and lengths plus the kind's HeadSign.
        /// </summary>
        private static bool ModelFrameOf(Transform model, DonorKind kind, out DonorFrame frame, out MeshFilter main)
        {
            frame = null;
            main = null;
            List<DonorV3> members = new List<DonorV3>();

            DonorV3[] axes = null;
            double[] halves = null;
            double bestMax = -1d;
            Matrix4x4 rootInverse = model.worldToLocalMatrix;
            foreach (MeshFilter mesh in model.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mesh.sharedMesh == null || IsSkipped(mesh.transform, model)) continue;
                // Maps points from the mesh's local space through world space into the model's
                // local space.
                Matrix4x4 toModel = rootInverse * mesh.transform.localToWorldMatrix;
                Bounds bounds = mesh.sharedMesh.bounds;
                for (int c = 0; c < 8; c++)
                {
                    // Bits 0, 1 and 2 of c choose the sign on x, y and z. For example, c = 5 gives
                    // (+, −, +).
                    Vector3 corner = bounds.center + Vector3.Scale(bounds.extents,
                        new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                    Vector3 p = toModel.MultiplyPoint3x4(corner);
                    members.Add(new DonorV3(p.x, p.y, p.z));
                }
                // Опорный — самый крупный меш.
                DonorV3[] meshAxes = new DonorV3[3];
                double[] meshHalves = new double[3];
                for (int i = 0; i < 3; i++)
                {
                    Vector3 column = toModel.GetColumn(i);
                    // The columns keep their scale and are not normalized.
                    meshAxes[i] = new DonorV3(column.x, column.y, column.z);
                    // This is the full edge length along that axis. For example, an extent of 0.5
                    // on a column of magnitude 2 gives 2.
                    meshHalves[i] = 2f * bounds.extents[i] * column.magnitude;
                }
                double meshMax = Math.Max(meshHalves[0], Math.Max(meshHalves[1], meshHalves[2]));
                if (meshMax > bestMax)
                {
                    bestMax = meshMax;
                    axes = meshAxes;
                    halves = meshHalves;
                    main = mesh;
                }
            }
            // When no mesh qualified, this returns false with frame and main left null.
            if (axes == null) return false;
            frame = new DonorFrame(axes, halves, DonorWeaponKinds.HeadSign(kind), members);
            return true;
        }

        private static bool CanEmitFrom(Transform model, MeshFilter main)
        {
            Mesh mesh = main != null ? main.sharedMesh : null;
            if (mesh == null) return false;
            // A readable mesh can be used directly. Otherwise it is accepted only if an existing
            // UpgraderGlow particle system already uses this exact mesh as its shape.
            if (mesh.isReadable) return true;
            Transform shell = model.Find("UpgraderGlow");
            if (shell == null) return false;
            foreach (ParticleSystem ps in shell.GetComponentsInChildren<ParticleSystem>(true))
                if (ps.shape.mesh == mesh) return true;
            return false;
        }

        private static bool IsSkipped(Transform t, Transform model)
        {
            // Walks from t up to, but not including, model, so the model's own name is never
            // checked. If t is not under model, the walk goes all the way to the scene root.
            for (; t != null && t != model; t = t.parent)
                if (t.name == "UpgraderGlow" || t.name == "equiped" || t.name == ContainerName) return true;
            return false;
        }

        private static void LogOnce(string key, string message, bool warning = true)
        {
            // HashSet.Add returns false for a key already seen, which drops the repeated message.
            if (!Logged.Add(key)) return;
            if (warning) Plugin.Log.LogWarning(message);
            else Plugin.Log.LogInfo(message);
        }
    }
}
