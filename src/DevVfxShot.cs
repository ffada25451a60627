/*
 * Photographs enchantment effects on a list of weapons, then stages an in-game view on the local
 * player. For each entry in Cases, Build copies the prefab's attach child under a new root high
 * above the world and has SeidrEquipVfx add its effect. Run then waits for the particles,
 * LogContainer writes particle diagnostics, Shoot renders the root into a PNG with a temporary
 * camera and lights, and the root is destroyed before the next case. Every root is built at the
 * same position. Afterwards Run empties the player's inventory, equips two enchanted weapons and
 * logs what the equipment shows.
 */
using System.Collections;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace SeidrEnchanting
{
    /// <summary>
    /// Разовый фоторежим «снимок эффектов». Строит на пустом месте копию штатного аттача оружия
    /// с VFX-контейнером и фотографирует его крупным планом.
    /// </summary>
    internal static class DevVfxShot
    {
        /// <summary>
        /// PNGs go under the BepInEx root; Run creates the folder, and a file with the same case
        /// name is overwritten.
        /// </summary>
        private static string OutDir => Path.Combine(BepInEx.Paths.BepInExRootPath, "SeidrShots");
        /// <summary>
        /// Side length, in pixels, of the square render texture and PNG.
        /// </summary>
        private const int Size = 640;

        /// <summary>
        /// Name becomes the PNG file name and log tag, Prefab is looked up in ObjectDB, and Affix
        /// is the id placed in slot 0 at tier 4 with value 20.
        /// </summary>
        private readonly struct Case
        {
            public readonly string Name;
            public readonly string Prefab;
            public readonly string Affix;
            public Case(string name, string prefab, string affix) { Name = name; Prefab = prefab; Affix = affix; }
        }

        /// <summary>
        /// Several entries reuse one prefab with different affixes; a prefab missing from ObjectDB
        /// skips only its own entry.
        /// </summary>
        private static readonly Case[] Cases =
        {
            new Case("fire_axe",      "AxeBronze",    "hellfire_burn"),
            new Case("frost_axe",     "AxeBronze",    "frostbite_strike"),
            new Case("lightning_axe", "AxeBronze",    "thors_voice"),
            new Case("nature_sword",  "SwordBronze",  "rooting_strike"),
            new Case("blood_sword",   "SwordBronze",  "bloodlust"),
            new Case("fire_sword",    "SwordBronze",  "hellfire_burn"),
            new Case("rune_axe",      "AxeBronze",    "hunters_mark"),
            new Case("mod_frost_axe",      "AxeFlametal_TW",          "frostbite_strike"),
            new Case("mod_frost_katana",   "VolcanoKatana_CAH",       "frostbite_strike"),
            new Case("mod_frost_cleaver",  "VolcanoCleavers_CAH",     "frostbite_strike"),
            new Case("mod_frost_deignfall","Deignfall_CAH",           "frostbite_strike"),
            new Case("mod_fire_axe",       "AxeFlametal_TW",          "hellfire_burn"),
            new Case("mod_light_axe",      "AxeFlametal_TW",          "thors_voice"),
            new Case("mod_blood_axe",      "AxeFlametal_TW",          "bloodlust"),
            new Case("mod_nature_axe",     "AxeFlametal_TW",          "rooting_strike"),
            new Case("mod_light_sword",    "THSwordSlayer",           "thors_voice"),
            new Case("mod_light_katana",   "VolcanoKatana_CAH",       "thors_voice"),
            new Case("mod_light_spear",    "SpearSplitner_Lightning", "thors_voice"),
            new Case("mod_light_mace",     "THMaceEldner",            "thors_voice"),
        };

        /// <summary>Снимает все случаи по очереди, затем экипирует зачарованное оружие на локального игрока.</summary>
        public static IEnumerator Run()
        {
            Directory.CreateDirectory(OutDir);
            Plugin.Log.LogInfo($"[Shot] папка: {OutDir}");

            for (int i = 0; i < Cases.Length; i++)
            {
                Case c = Cases[i];
                GameObject root = null;
                // A throwing Build is logged and handled like a missing prefab, so one bad case
                // does not stop the remaining ones.
                try { root = Build(c); }
                catch (System.Exception ex) { Plugin.Log.LogWarning($"[Shot] {c.Name}: {ex}"); }
                if (root == null) { Plugin.Log.LogWarning($"[Shot] {c.Name}: пропущено"); continue; }

                // The real-time wait lets the particle systems run before their counts are logged
                // and the frame is rendered.
                yield return new WaitForSecondsRealtime(2.5f);
                LogContainer(c.Name, root);
                Shoot(c.Name, root);
                // Destroy takes effect at the end of the frame, so the one-frame yield after it
                // clears this root before the next case is built at the same spot.
                Object.Destroy(root);
                yield return null;
            }

            Plugin.Log.LogInfo("[Shot] готово");

            // Кадр в игре: ледяной двуручник за спиной, огненный топор в руках.
            if (Player.m_localPlayer != null)
            {
                // The staged frame closes the forge panel, pins the time of day at 0.5 with a
                // forced Clear environment, and empties the whole inventory before the two weapons
                // are added.
                if (ForgePanel.Instance != null) { ForgePanel.Instance.Close(); }
                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugTimeOfDay = true;
                    EnvMan.instance.m_debugTime = 0.5f;
                    EnvMan.instance.SetForceEnvironment("Clear");
                }
                Player.m_localPlayer.GetInventory().RemoveAll();
                // Each weapon is equipped only if EnsureAdd put it in the inventory, and the
                // bronze axe is equipped last.
                ItemDrop.ItemData frost = MakeEnchanted("Battleaxe", 10, "frostbite_strike");
                if (frost != null && EnsureAdd(frost))
                {
                    Player.m_localPlayer.EquipItem(frost);
                    Plugin.Log.LogInfo($"[Shot] за спиной: {frost.m_shared.m_name}, двуручное={frost.m_shared.m_itemType}");
                }
                ItemDrop.ItemData fire = MakeEnchanted("AxeBronze", 12, "hellfire_burn");
                if (fire != null && EnsureAdd(fire))
                {
                    Player.m_localPlayer.EquipItem(fire);
                    Plugin.Log.LogInfo($"[Shot] в руках: {fire.m_shared.m_name}, в слоте={Player.m_localPlayer.GetInventory().ContainsItem(fire)}");
                }
                if (frost != null && fire != null)
                {
                    // Only when both exist is the battleaxe written into Humanoid's private
                    // m_hiddenRightItem, and VisEquipment given its prefab name's stable hash and
                    // quality for the right back slot. If the field is not found, the ?. call does
                    // nothing.
                    AccessTools.Field(typeof(Humanoid), "m_hiddenRightItem")?.SetValue(Player.m_localPlayer, frost);
                    VisEquipment vis = Player.m_localPlayer.GetComponent<VisEquipment>();
                    if (vis != null && frost.m_dropPrefab != null)
                    {
                        vis.SetRightBackItem(frost.m_dropPrefab.name.GetStableHashCode(), frost.m_quality);
                    }
                }
                LogEquipState();
            }

            yield return new WaitForSecondsRealtime(1.5f);
            Plugin.Log.LogInfo("[Shot] кадр в игре готов");
        }

        /// <summary>Диагностика контейнера эффекта: масштабы и параметры частиц.</summary>
        private static void LogContainer(string name, GameObject root)
        {
            // This path depends on Build renaming the copy to attach; a missing container is
            // logged, and nothing more is written for that case.
            Transform box = root.transform.Find("attach/SeidrDonorVfx");
            if (box == null) { Plugin.Log.LogWarning($"[Shot] {name}: контейнер эффекта не найден"); return; }
            Plugin.Log.LogInfo($"[Shot] {name} container lossyScale={box.lossyScale} localScale={box.localScale} " +
                               $"owner={(box.parent != null ? box.parent.lossyScale.ToString() : "-")}");
            // Inactive children are included, so particle systems that are switched off still
            // appear in the log, with playing=False.
            ParticleSystem[] all = box.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < all.Length; i++)
            {
                ParticleSystem p = all[i];
                ParticleSystem.ShapeModule shape = p.shape;
                ParticleSystem.MainModule main = p.main;
                ParticleSystemRenderer ren = p.GetComponent<ParticleSystemRenderer>();
                ParticleSystem.MinMaxCurve size = main.startSize;
                // Size and lifetime are logged as CurveMean times the module multiplier, next to
                // the raw min, max and multiplier.
                Plugin.Log.LogInfo($"[Shot] {name} [{p.gameObject.name}] shape={shape.shapeType} box={shape.scale} " +
                    $"rate={p.emission.rateOverTimeMultiplier:F1} size={CurveMean(size) * main.startSizeMultiplier:F3} " +
                    $"life={CurveMean(main.startLifetime) * main.startLifetimeMultiplier:F2} sim={main.simulationSpace} " +
                    $"rend={(ren != null ? ren.renderMode.ToString() : "-")} " +
                    $"parts={p.particleCount} mat={(ren != null && ren.sharedMaterial != null ? ren.sharedMaterial.name : "-")} " +
                    $"trailMat={(ren != null && ren.trailMaterial != null ? ren.trailMaterial.name : "-")} " +
                    $"trail={p.trails.enabled} " +
                    $"sizeMode={size.mode} szMin={size.constantMin:F4} szMax={size.constantMax:F4} szMul={main.startSizeMultiplier:F4} " +
                    $"psTime={p.time:F2} playing={p.isPlaying}");
            }
        }

        /// <summary>
        /// Reduces a curve to one number for logging. Constant mode gives the constant and
        /// TwoConstants gives the midpoint (0.1 and 0.3 give 0.2). Curve modes give only
        /// curveMultiplier, without sampling the curve.
        /// </summary>
        private static float CurveMean(ParticleSystem.MinMaxCurve curve)
        {
            switch (curve.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    return curve.constant;
                case ParticleSystemCurveMode.TwoConstants:
                    return (curve.constantMin + curve.constantMax) * 0.5f;
                default:
                    return curve.curveMultiplier;
            }
        }

        /// <summary>Пишет в лог скрытые предметы игрока и то, что висит у него на спине.</summary>
        private static void LogEquipState()
        {
            Player player = Player.m_localPlayer;
            if (player == null) { return; }
            // Fields are read by name through AccessTools; if a field is not found, its value logs
            // as null instead of throwing.
            System.Reflection.FieldInfo hiddenRightField = AccessTools.Field(typeof(Humanoid), "m_hiddenRightItem");
            System.Reflection.FieldInfo hiddenLeftField = AccessTools.Field(typeof(Humanoid), "m_hiddenLeftItem");
            ItemDrop.ItemData hiddenRight = hiddenRightField?.GetValue(player) as ItemDrop.ItemData;
            ItemDrop.ItemData hiddenLeft = (hiddenLeftField != null ? hiddenLeftField.GetValue(player) : null) as ItemDrop.ItemData;
            Plugin.Log.LogInfo($"[Shot] скрыто: right={(hiddenRight != null ? hiddenRight.m_shared.m_name : "null")}, " +
                               $"left={(hiddenLeft != null ? hiddenLeft.m_shared.m_name : "null")}");
            VisEquipment vis = player.GetComponent<VisEquipment>();
            if (vis != null)
            {
                System.Reflection.FieldInfo backRightField = AccessTools.Field(typeof(VisEquipment), "m_rightBackItemInstance");
                System.Reflection.FieldInfo backLeftField = AccessTools.Field(typeof(VisEquipment), "m_leftBackItemInstance");
                GameObject backRight = backRightField?.GetValue(vis) as GameObject;
                GameObject backLeft = (backLeftField != null ? backLeftField.GetValue(vis) : null) as GameObject;
                // vfx is true only when the right back instance carries the same
                // attach/SeidrDonorVfx child that LogContainer looks for on built copies.
                bool hasVfx = backRight != null && backRight.transform.Find("attach/SeidrDonorVfx") != null;
                Plugin.Log.LogInfo($"[Shot] на спине: right={(backRight != null ? backRight.name : "null")}, " +
                                   $"left={(backLeft != null ? backLeft.name : "null")}, vfx={hasVfx}");
            }
        }

        /// <summary>Кладёт вещь в инвентарь; если он полон, освобождает первый слот.</summary>
        private static bool EnsureAdd(ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            if (player == null || item == null) { return false; }
            Inventory inv = player.GetInventory();
            if (inv == null) { return false; }
            // When the first add fails, the first item GetAllItems returns is removed to make
            // room. The item is then added again unless it is already held, and only a second
            // failure returns false.
            if (!inv.AddItem(item))
            {
                System.Collections.Generic.List<ItemDrop.ItemData> all = inv.GetAllItems();
                if (all.Count > 0) { inv.RemoveItem(all[0]); Plugin.Log.LogInfo("[Shot] инвентарь полон, освобождён слот"); }
            }
            if (!inv.ContainsItem(item) && !inv.AddItem(item))
            {
                Plugin.Log.LogWarning($"[Shot] не удалось положить {item.m_shared.m_name}");
                return false;
            }
            return true;
        }

        /// <summary>Зачарованная вещь нужного уровня с одним аффиксом четвёртого тира.</summary>
        private static ItemDrop.ItemData MakeEnchanted(string prefabName, int level, string affix)
        {
            ObjectDB db = ObjectDB.instance;
            GameObject go = db != null ? db.GetItemPrefab(prefabName) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null) { Plugin.Log.LogWarning($"[Shot] нет префаба {prefabName}"); return null; }
            // Changes are made to a clone, so the ObjectDB prefab keeps its values; a fresh
            // SeidrData at the given level carries the affix at tier 4, value 20, in slot 0.
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = go;
            item.m_quality = 3;
            item.m_durability = item.m_shared.m_maxDurability;
            item.m_stack = 1;
            var data = new SeidrData { Level = level };
            data.Slots[0] = new Affix(affix, 4, 20f);
            data.Save(item);
            return item;
        }

        private static GameObject Build(Case c)
        {
            ObjectDB db = ObjectDB.instance;
            // Both an ItemDrop and a child named attach are required; if either is missing, the
            // prefab name is logged and null is returned.
            GameObject go = db != null ? db.GetItemPrefab(c.Prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            Transform srcAttach = go != null ? go.transform.Find("attach") : null;
            if (drop == null || srcAttach == null) { Plugin.Log.LogWarning($"[Shot] нет префаба {c.Prefab}"); return null; }

            // The enchant data is saved on a clone, and that clone is what SeidrEquipVfx.Attach
            // receives, so the prefab's item data is left unchanged.
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            var data = new SeidrData { Level = 20 };
            data.Slots[0] = new Affix(c.Affix, 4, 20f);
            data.Save(item);

            // Копия штатного аттача высоко над миром.
            var root = new GameObject("SeidrShot_" + c.Name);
            // Every case is built at this same fixed point, 300 units up.
            root.transform.position = new Vector3(0f, 300f, 0f);
            GameObject attach;
            try
            {
                // The copy keeps its local transform under root and loses the (Clone) suffix, so
                // attach/SeidrDonorVfx lookups match. It is also switched on whatever the source's
                // active state.
                attach = Object.Instantiate(srcAttach.gameObject, root.transform, false);
                attach.name = "attach";
                attach.SetActive(true);
                SeidrEquipVfx.Attach(root, item, -1f);
            }
            catch
            {
                // A build that throws leaves no copy at the shared position for later shots.
                Object.Destroy(root);
                throw;
            }
            // Attach is judged by whether it left a SeidrEquipVfx component on the root; without
            // one, the root is destroyed and the case is skipped.
            if (root.GetComponent<SeidrEquipVfx>() == null) { Plugin.Log.LogWarning($"[Shot] {c.Name}: VFX не построен"); Object.Destroy(root); return null; }

            // Удлинённое оружие кладётся на бок — так эффект всегда в кадре крупным планом.
            Bounds b = LocalMeshBounds(root.transform);
            // Only MeshRenderer bounds count, so particles do not affect the choice. A depth over
            // 1.25 times the height gets a quarter turn about X; otherwise a width over 1.25 times
            // the height gets one about Z. Size (0.2, 0.3, 1.4) turns about X, while (0.5, 0.45,
            // 0.2) stays as it is.
            if (b.size.z > b.size.y * 1.25f) { attach.transform.localRotation = Quaternion.Euler(90f, 0f, 0f); }
            else if (b.size.x > b.size.y * 1.25f) { attach.transform.localRotation = Quaternion.Euler(0f, 0f, 90f); }
            return root;
        }

        private static Bounds LocalMeshBounds(Transform root)
        {
            // Combines the world bounds of every MeshRenderer below root, inactive ones included,
            // or uses a half-unit cube at the root if there are none. It then expresses the centre
            // and extents in root's local space.
            Renderer[] rs = root.GetComponentsInChildren<Renderer>(true);
            bool found = false;
            Bounds wb = new Bounds(Vector3.zero, Vector3.zero);
            for (int i = 0; i < rs.Length; i++)
            {
                if (!(rs[i] is MeshRenderer)) { continue; }
                Bounds b = rs[i].bounds;
                if (!found) { wb = b; found = true; } else { wb.Encapsulate(b); }
            }
            if (!found) { wb = new Bounds(root.position, Vector3.one * 0.5f); }
            Vector3 lc = root.InverseTransformPoint(wb.center);
            Vector3 le = root.InverseTransformVector(wb.extents);
            // InverseTransformVector can return negative components under rotation or mirroring,
            // so they are made positive before doubling into a size.
            le = new Vector3(Mathf.Abs(le.x), Mathf.Abs(le.y), Mathf.Abs(le.z));
            return new Bounds(lc, le * 2f);
        }

        private static void Shoot(string name, GameObject root)
        {
            Bounds wb = WorldMeshBounds(root);
            Vector3 center = wb.center;
            // Radius is the half-diagonal of the mesh bounds, at least 0.3, and the camera stands
            // 4.3 radii from the centre: a half-diagonal of 0.5 puts it 2.15 away, and the minimum
            // radius puts it 1.29 away.
            float radius = Mathf.Max(wb.extents.magnitude, 0.3f);
            var camGo = new GameObject("SeidrShotCam");
            var cam = camGo.AddComponent<Camera>();
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.06f, 0.07f, 0.09f, 1f);
            cam.fieldOfView = 32f;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 5000f;
            cam.enabled = false; // только вручную

            Vector3 dir = new Vector3(0.42f, 0.18f, -1f).normalized;
            camGo.transform.position = center - dir * (radius * 4.3f);
            camGo.transform.LookAt(center, Vector3.up);
            // The three directional lights are children of the camera object but get their world
            // rotation set directly, so their direction is fixed regardless of where the camera
            // faces, and they are destroyed along with it.
            NewLight(camGo.transform, new Color(1f, 0.94f, 0.84f), 1.5f, Quaternion.Euler(35f, 150f, 0f));
            NewLight(camGo.transform, new Color(0.55f, 0.68f, 1f), 0.8f, Quaternion.Euler(-15f, -55f, 0f));
            NewLight(camGo.transform, new Color(0.8f, 0.9f, 1f), 0.9f, Quaternion.Euler(10f, 20f, 0f));

            // ReadPixels copies from RenderTexture.active, so the temporary target is made active
            // only for the read, and the previous one is restored right after.
            RenderTexture tmp = RenderTexture.GetTemporary(Size, Size, 24, RenderTextureFormat.ARGB32);
            RenderTexture prev = RenderTexture.active;
            cam.targetTexture = tmp;
            cam.Render();
            RenderTexture.active = tmp;
            var tex = new Texture2D(Size, Size, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            cam.targetTexture = null;

            string path = Path.Combine(OutDir, name + ".png");
            File.WriteAllBytes(path, tex.EncodeToPNG());
            Plugin.Log.LogInfo($"[Shot] {name} -> {path} (size={wb.size}, dist={radius * 4.3f:F2})");

            // The texture, the temporary render texture and the camera with its child lights are
            // all released before returning.
            Object.Destroy(tex);
            RenderTexture.ReleaseTemporary(tmp);
            Object.Destroy(camGo);
        }

        private static Light NewLight(Transform parent, Color color, float intensity, Quaternion rotation)
        {
            var go = new GameObject("SeidrShotLight");
            go.transform.SetParent(parent, false);
            go.transform.rotation = rotation;
            var light = go.AddComponent<Light>();
            light.type = LightType.Directional;
            light.color = color;
            light.intensity = intensity;
            return light;
        }

        /// <summary>
        /// Builds the same MeshRenderer union as LocalMeshBounds but keeps it in world space. With
        /// no mesh renderer it stays a half-unit cube at the root, whose half-diagonal of about
        /// 0.43 Shoot uses as the radius.
        /// </summary>
        private static Bounds WorldMeshBounds(GameObject root)
        {
            Renderer[] rs = root.GetComponentsInChildren<Renderer>(true);
            bool found = false;
            Bounds b = new Bounds(root.transform.position, Vector3.one * 0.5f);
            for (int i = 0; i < rs.Length; i++)
            {
                if (!(rs[i] is MeshRenderer)) { continue; }
                Bounds rb = rs[i].bounds;
                if (!found) { b = rb; found = true; } else { b.Encapsulate(rb); }
            }
            return b;
        }
    }
}
