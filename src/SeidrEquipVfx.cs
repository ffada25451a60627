/*
 * Builds and keeps particle auras on objects whose enchantment level is above zero. Attach and
 * AttachSynthetic reuse or add a SeidrEquipVfx on the host and pass values to Configure or
 * ConfigureSynthetic, which compare them with the cached state and call Rebuild only when
 * something changed. Rebuild clears the previous children and materials. It then builds a rune
 * swirl for armor; for weapons it tries donor effects first, then a game status effect or
 * hand-built particles per element, then a neutral mote aura. SeidrAura polls a dropped item every
 * 0.6 s to attach that aura and a flickering point light, and SeidrPlayerAura polls players to
 * publish and apply equipment glow.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeidrEnchanting
{
    /// <summary>
    /// Parented particle aura for enchanted equipment, colour-coded by element for weapons and
    /// shown as drifting runes for armor.
    /// </summary>
    public sealed class SeidrEquipVfx : MonoBehaviour
    {
        /// <summary>
        /// Every child object built by Rebuild, including ones the donor builder adds; ClearEffects
        /// destroys and empties this before each rebuild and on destroy.
        /// </summary>
        private readonly List<GameObject> _effects = new List<GameObject>();
        /// <summary>
        /// Materials obtained from SeidrVfx.Material for the hand-built systems; ClearEffects
        /// destroys them together with the effect objects.
        /// </summary>
        private readonly List<Material> _materials = new List<Material>();
        /// <summary>
        /// Last applied state; Configure and ConfigureSynthetic compare new input against these
        /// fields to decide whether Rebuild must run.
        /// </summary>
        private ItemDrop.ItemData _item;
        /// <summary>
        /// Starts at -1 so the first call with any positive level never matches the cache.
        /// </summary>
        private int _level = -1;
        private ScrollTier _tier;
        private bool _armor;
        private float _fire;
        private float _frost;
        private float _lightning;
        private float _poison;
        /// <summary>
        /// A value above zero replaces the radius measured from the host; -1 means measure.
        /// </summary>
        private float _radiusOverride = -1f;
        /// <summary>
        /// Glyph ids indexed by the tier's integer value, clamped into range, for the rune and mote
        /// textures.
        /// </summary>
        private static readonly string[] RuneIds = { "fehu", "uruz", "thurisaz", "ansuz", "raidho", "kenaz", "gebo", "algiz" };

        /// <summary>
        /// A null item, or data whose level is zero or less, removes any existing aura; otherwise
        /// the component is reused or added. The radius override is stored before Configure so a
        /// rebuild uses it, but a changed override alone does not pass Configure's change check and
        /// so does not rebuild.
        /// </summary>
        public static void Attach(GameObject host, ItemDrop.ItemData item, float radiusOverride = -1f)
        {
            if (host == null) return;
            if (item == null)
            {
                Remove(host);
                return;
            }

            var data = SeidrData.Load(item);
            if (data.Level <= 0)
            {
                Remove(host);
                return;
            }

            // Reusing the component keeps its cached state, so repeated calls with the same item
            // and values build nothing.
            var vfx = host.GetComponent<SeidrEquipVfx>();
            if (vfx == null) vfx = host.AddComponent<SeidrEquipVfx>();
            vfx._radiusOverride = radiusOverride;
            vfx.Configure(item, data);
        }

        public static void Remove(GameObject host)
        {
            if (host == null) return;
            var vfx = host.GetComponent<SeidrEquipVfx>();
            // Destroying the component runs OnDestroy, which releases every tracked effect and
            // material.
            if (vfx != null) UnityEngine.Object.Destroy(vfx);
        }

        /// <summary>
        /// Synthetic-equipment entry point: build the same particle aura from raw values, without
        /// the item having to be equipped.
        /// </summary>
        public static void AttachSynthetic(GameObject host, int level, ScrollTier tier, bool armor, float fire, float frost, float lightning, float poison, float radiusOverride = -1f)
        {
            if (host == null) return;
            // A level of zero or less removes the component instead of keeping an empty aura.
            if (level <= 0)
            {
                Remove(host);
                return;
            }
            var vfx = host.GetComponent<SeidrEquipVfx>();
            if (vfx == null) vfx = host.AddComponent<SeidrEquipVfx>();
            vfx._radiusOverride = radiusOverride;
            vfx.ConfigureSynthetic(level, tier, armor, fire, frost, lightning, poison);
        }

        /// <summary>
        /// Re-state this aura from explicit values without an item. Mirrors Configure()'s
        /// change-detection so an unchanged synthetic spec does not rebuild particles.
        /// </summary>
        public void ConfigureSynthetic(int level, ScrollTier tier, bool armor, float fire, float frost, float lightning, float poison)
        {
            // Storing level 0 with no item means the next positive spec never matches the cache
            // and always rebuilds.
            if (level <= 0)
            {
                ClearEffects();
                _item = null;
                _level = 0;
                return;
            }
            // Floats match within 0.01, so fire 5.004 against a cached 5.0 skips the rebuild;
            // requiring _item to be null makes an aura previously built from an item rebuild when
            // switched to synthetic values.
            if (_item == null && _level == level && _tier == tier && _armor == armor && Mathf.Abs(_fire - fire) <= 0.01f && Mathf.Abs(_frost - frost) <= 0.01f && Mathf.Abs(_lightning - lightning) <= 0.01f && Mathf.Abs(_poison - poison) <= 0.01f)
                return;
            // Clearing the item keeps Rebuild off the donor path, which runs only with an item.
            _item = null;
            _level = level;
            _tier = tier;
            _armor = armor;
            _fire = fire;
            _frost = frost;
            _lightning = lightning;
            _poison = poison;
            Rebuild();
        }

        public void Configure(ItemDrop.ItemData item, SeidrData data)
        {
            // Invalid input clears the effects but still records the item and level, so a later
            // valid call with the same item compares against these values.
            if (item == null || data == null || data.Level <= 0)
            {
                ClearEffects();
                _item = item;
                _level = data != null ? data.Level : 0;
                return;
            }

            // When no tier is found, the default ScrollTier is used for colour and glyph.
            var tier = ItemTiers.TryGet(item, out var found) ? found : default(ScrollTier);
            var bonuses = data.GetBonuses();
            // Any pool other than Weapon counts as armor and gets the rune swirl instead of
            // element particles.
            var armor = Affixes.PoolFor(item) != AffixPool.Weapon;

            // Same item, level, tier, kind and element values within 0.01 mean the current
            // particles already match, so nothing is rebuilt.
            if (_item == item && _level == data.Level && _tier == tier && _armor == armor &&
                Mathf.Abs(_fire - bonuses.Fire) <= 0.01f && Mathf.Abs(_frost - bonuses.Frost) <= 0.01f && Mathf.Abs(_lightning - bonuses.Lightning) <= 0.01f && Mathf.Abs(_poison - bonuses.Poison) <= 0.01f)
                return;

            _item = item;
            _level = data.Level;
            _tier = tier;
            _armor = armor;
            _fire = bonuses.Fire;
            _frost = bonuses.Frost;
            _lightning = bonuses.Lightning;
            _poison = bonuses.Poison;
            Rebuild();
        }

        /// <summary>
        /// Always starts from an empty host; armor returns after the rune aura, and weapons fall
        /// through donor, element and mote builders in that order.
        /// </summary>
        private void Rebuild()
        {
            ClearEffects();

            if (_level <= 0) return;

            // Level as a fraction of the maximum: level 5 of 10 gives 0.5; Max(1, ...) avoids
            // dividing by zero and Clamp01 caps levels above the maximum at 1.
            var intensity = Mathf.Clamp01(_level / (float)Mathf.Max(1, Scrolls.MaxLevel));
            var baseColor = Art.Hex(Scrolls.Color(_tier));
            // Blends 38% of the way from soft gold toward the tier tint, so low tiers still read
            // as gold.
            var aura = Color.Lerp(Art.GoldSoft, SeidrPalette.Tint(baseColor, intensity), 0.38f);
            var center = SeidrVfx.LocalCenter(gameObject);
            // Only a positive override wins, so the -1 default falls back to the measured radius.
            var radius = _radiusOverride > 0f ? _radiusOverride : SeidrVfx.LocalRadius(gameObject, 0.18f);

            if (_armor)
            {
                // Armor ignores the element values entirely.
                BuildRuneAura(center, radius, aura, intensity);
                return;
            }

            // Prefer the donor weapon's own particle/material stack; fall back to the recolored
            // element particles otherwise.
            if (_item != null)
            {
                // The donor builder needs full data and bonuses, so they are reloaded from the
                // item; when it reports success, no element or mote systems are added.
                var data = SeidrData.Load(_item);
                var bonuses = data.GetBonuses();
                if (SeidrDonorVfx.TryBuild(gameObject, _item, data, bonuses, intensity, _effects)) return;
            }

            // Set when any element exceeds 0.01; each such element gets a game status effect if
            // possible, else its own particle system.
            var emitted = false;

            if (_fire > 0.01f)
            {
                // Rate grows with fire and level: fire 10 at intensity 0.5 gives 6 + 7 + 4.5 =
                // 17.5 particles per second; additive, with a slight negative gravity so embers
                // rise.
                if (!BuildStatusVfx("Burning", center, radius)) BuildElement("SeidrFire", center, radius, SeidrPalette.Fire, 6f + _fire * 0.7f + intensity * 9f, 0.035f, 0.095f, 0.45f, 1.0f, 0.22f, 0.65f, -0.05f, true, false);
                emitted = true;
            }

            if (_frost > 0.01f)
            {
                if (!BuildStatusVfx("Frost", center, radius)) BuildElement("SeidrFrost", center, radius, SeidrPalette.Frost, 4f + _frost * 0.5f + intensity * 6f, 0.025f, 0.075f, 0.9f, 1.6f, 0.08f, 0.25f, -0.01f, true, false);
                emitted = true;
            }

            if (_lightning > 0.01f)
            {
                // Only lightning passes randomVelocity as true, so its short-lived sparks scatter
                // in all directions instead of drifting up.
                if (!BuildStatusVfx("Lightning", center, radius)) BuildElement("SeidrLightning", center, radius, SeidrPalette.Lightning, 12f + _lightning * 1.1f + intensity * 14f, 0.015f, 0.05f, 0.15f, 0.38f, 0.8f, 1.7f, 0f, true, true);
                emitted = true;
            }

            if (_poison > 0.01f)
            {
                // Poison uses a 10% larger shell, larger slow particles and alpha blending instead
                // of additive.
                if (!BuildStatusVfx("Poison", center, radius)) BuildElement("SeidrPoison", center, radius * 1.1f, SeidrPalette.Poison, 3f + _poison * 0.35f + intensity * 4f, 0.10f, 0.24f, 1.5f, 2.8f, 0.04f, 0.16f, -0.01f, false, false);
                emitted = true;
            }

            // With no element above threshold, a weapon still gets a neutral gold-tinted mote
            // aura.
            if (!emitted) BuildMoteAura(center, radius, aura, intensity);
        }

        /// <summary>
        /// Returns false when the setting is absent or off, no ObjectDB exists, the name is not
        /// mapped, the status effect has no start effects, or no prefab qualifies; callers then
        /// build their own particles.
        /// </summary>
        private bool BuildStatusVfx(string effectName, Vector3 center, float scale)
        {
            if (Settings.UseGameStatusVfx == null || !Settings.UseGameStatusVfx.Value) return false;
            var db = ObjectDB.instance;
            if (db == null) return false;

            int seHash;
            switch (effectName)
            {
                case "Burning":
                    seHash = SEMan.s_statusEffectBurning;
                    break;
                case "Frost":
                    seHash = SEMan.s_statusEffectFrost;
                    break;
                case "Lightning":
                    seHash = SEMan.s_statusEffectLightning;
                    break;
                case "Poison":
                    seHash = SEMan.s_statusEffectPoison;
                    break;
                case "Spirit":
                    seHash = SEMan.s_statusEffectSpirit;
                    break;
                default:
                    return false;
            }

            var se = db.GetStatusEffect(seHash);
            if (se == null || se.m_startEffects == null || se.m_startEffects.m_effectPrefabs == null) return false;

            // Takes the first enabled prefab whose name neither starts with sfx_ nor ends with
            // _blue, _green or _red, compared case-insensitively.
            EffectList.EffectData pick = null;
            foreach (var e in se.m_startEffects.m_effectPrefabs)
            {
                if (e == null || !e.m_enabled || e.m_prefab == null) continue;
                var n = e.m_prefab.name;
                if (n.StartsWith("sfx_", StringComparison.OrdinalIgnoreCase)) continue;
                if (n.EndsWith("_blue", StringComparison.OrdinalIgnoreCase) || n.EndsWith("_green", StringComparison.OrdinalIgnoreCase) || n.EndsWith("_red", StringComparison.OrdinalIgnoreCase)) continue;
                pick = e;
                break;
            }
            if (pick == null) return false;

            // Instantiated under this host in local space so it follows the equipment, then placed
            // at the aura centre.
            var visual = UnityEngine.Object.Instantiate(pick.m_prefab, base.transform, false);
            visual.name = "SeidrStatus_" + effectName;
            visual.transform.localPosition = center;
            visual.transform.localRotation = Quaternion.identity;
            // The caller passes the aura radius as a uniform scale.
            visual.transform.localScale = Vector3.one * scale;

            // Strip non-visual components (audio, network, self-destruct timers, nested statuses).
            foreach (var mb in visual.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null) continue;
                var typeName = mb.GetType().Name;
                // Matched by type name string only, so components with any other type name are
                // kept.
                if (typeName == "ZNetView" || typeName == "ZSFX" || typeName == "TimedDestruction" || typeName == "StatusEffect")
                {
                    UnityEngine.Object.Destroy(mb);
                }
            }

            // Halt particle drift/scaling so it stays confined to this instance.
            foreach (var ps in visual.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps == null) continue;
                var main = ps.main;
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                main.loop = true;
                var vel = ps.velocityOverLifetime;
                // Only systems with velocity over lifetime enabled are zeroed; others keep their
                // start speed.
                if (vel.enabled)
                {
                    vel.x = new ParticleSystem.MinMaxCurve(0f);
                    vel.y = new ParticleSystem.MinMaxCurve(0f);
                    vel.z = new ParticleSystem.MinMaxCurve(0f);
                    vel.orbitalX = 0f;
                    vel.orbitalY = 0f;
                    vel.orbitalZ = 0f;
                }
                // Play(true) also starts child systems, which may have been stopped when their
                // timers were stripped.
                ps.Play(true);
            }

            // Dim/shrink baked-in lights so particles remain the focus.
            var lights = visual.GetComponentsInChildren<Light>(true);
            for (var i = 0; i < lights.Length; i++)
            {
                if (lights[i] == null) continue;
                // With scale 0.5, range becomes 30% of the original and intensity always drops to
                // 8%.
                lights[i].range *= scale * 0.6f;
                lights[i].intensity *= 0.08f;
            }

            // Tracking it lets ClearEffects destroy it on the next rebuild.
            _effects.Add(visual);
            return true;
        }

        /// <summary>
        /// Creates a looping, play-on-awake particle system parented without keeping world
        /// position, simulating in local space and scaling with the hierarchy so it moves and
        /// scales with the host; it is registered in _effects before the caller configures it.
        /// </summary>
        private GameObject NewSystem(string name, Vector3 center)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = center;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = true;
            main.duration = 2f;
            main.playOnAwake = true;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            _effects.Add(go);
            return go;
        }

        /// <summary>
        /// Each min and max pair becomes a random range per particle; rate is particles per second,
        /// gravity the gravity modifier, and additive picks the blend mode of the material.
        /// </summary>
        private void BuildElement(string name, Vector3 center, float radius, Color color, float rate, float sizeMin, float sizeMax, float lifeMin, float lifeMax, float speedMin, float speedMax, float gravity, bool additive, bool randomVelocity)
        {
            var go = NewSystem(name, center);
            var ps = go.GetComponent<ParticleSystem>();
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speedMin, speedMax);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.startColor = new ParticleSystem.MinMaxGradient(color);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.gravityModifier = gravity;
            // Room for about four seconds of emission: rate 17.5 gives 70, clamped to 20 through
            // 240.
            main.maxParticles = Mathf.Clamp(Mathf.RoundToInt(rate * 4f), 20, 240);

            var emission = ps.emission;
            emission.rateOverTime = rate;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            // Emits from the outer quarter of a sphere at 65% of the aura radius, never smaller
            // than 0.05.
            shape.radius = Mathf.Max(0.05f, radius * 0.65f);
            shape.radiusThickness = 0.25f;

            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            // Random velocity scatters sideways and mostly upward; otherwise particles only rise
            // between 0.05 and 0.22 per second.
            if (randomVelocity)
            {
                vel.x = new ParticleSystem.MinMaxCurve(-0.7f, 0.7f);
                vel.y = new ParticleSystem.MinMaxCurve(-0.4f, 0.8f);
                vel.z = new ParticleSystem.MinMaxCurve(-0.7f, 0.7f);
            }
            else
            {
                vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
                vel.y = new ParticleSystem.MinMaxCurve(0.05f, 0.22f);
                vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            }

            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(SeidrVfx.FadeGradient());

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Particles grow from 35% to full size over their lifetime with an ease-in-out curve.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.35f, 1f, 1f));

            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-0.6f, 0.6f);

            // Unity normally adds the renderer along with the ParticleSystem; the AddComponent
            // fallback covers a missing one.
            var psr = go.GetComponent<ParticleSystemRenderer>();
            if (psr == null) psr = go.AddComponent<ParticleSystemRenderer>();
            // Only a non-null material is tracked and assigned; otherwise the renderer keeps
            // whatever material it had.
            var mat = SeidrVfx.Material(SeidrVfx.SoftTexture, color, additive);
            if (mat != null)
            {
                _materials.Add(mat);
                psr.sharedMaterial = mat;
            }
            psr.renderMode = ParticleSystemRenderMode.Billboard;
            psr.alignment = ParticleSystemRenderSpace.View;
            psr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            psr.receiveShadows = false;

            ps.Play();
        }

        /// <summary>
        /// Slow, long-lived rune glyph particles orbiting the host, sized and paced by t, the level
        /// intensity from 0 to 1.
        /// </summary>
        private void BuildRuneAura(Vector3 center, float radius, Color color, float t)
        {
            var go = NewSystem("SeidrRuneAura", center);
            var ps = go.GetComponent<ParticleSystem>();
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(3.2f, 5.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.01f, 0.05f);
            // At t 0.5 the base size is 0.0825, so start sizes range from about 0.066 to 0.095.
            var size = Mathf.Lerp(0.055f, 0.11f, t);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.8f, size * 1.15f);
            main.startColor = new ParticleSystem.MinMaxGradient(color);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.gravityModifier = 0f;
            // Cap grows with level: level 5 gives 13, level 1 gives 9 raised to 10, level 25 gives
            // 33 lowered to 28.
            main.maxParticles = Mathf.Clamp(8 + _level, 10, 28);

            var emission = ps.emission;
            // From 0.7 runes per second at t 0 to 3.1 at t 1.
            emission.rateOverTime = 0.7f + t * 2.4f;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = Mathf.Max(0.12f, radius);
            shape.radiusThickness = 0.2f;

            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            // Orbital motion plus a slow upward drift gives the swirl.
            vel.orbitalX = 0f;
            // Orbit only around the local vertical axis, so runes circle the item instead of
            // tumbling.
            vel.orbitalY = 0.35f;
            vel.orbitalZ = 0f;
            vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.y = new ParticleSystem.MinMaxCurve(0.02f, 0.07f);
            vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);

            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(SeidrVfx.FadeGradient());

            var s = ps.sizeOverLifetime;
            s.enabled = true;
            s.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.4f, 1f, 1f));

            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-0.55f, 0.55f);

            // The tier's integer value selects the glyph, clamped so tiers outside the id table
            // reuse the first or last entry.
            var tex = Art.RuneGlyph(RuneIds[Mathf.Clamp((int)_tier, 0, RuneIds.Length - 1)]).texture;
            var psr = go.GetComponent<ParticleSystemRenderer>();
            if (psr == null) psr = go.AddComponent<ParticleSystemRenderer>();
            var mat = SeidrVfx.Material(tex, color, true);
            if (mat != null)
            {
                _materials.Add(mat);
                psr.sharedMaterial = mat;
            }
            psr.renderMode = ParticleSystemRenderMode.Billboard;
            psr.alignment = ParticleSystemRenderSpace.View;
            psr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            psr.receiveShadows = false;

            ps.Play();
        }

        /// <summary>
        /// Neutral fallback for weapons without elements: faster, shorter-lived glyph motes with a
        /// fixed cap of 20 and a slight upward pull from negative gravity.
        /// </summary>
        private void BuildMoteAura(Vector3 center, float radius, Color color, float t)
        {
            var go = NewSystem("SeidrMoteAura", center);
            var ps = go.GetComponent<ParticleSystem>();
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 2.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.12f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.11f);
            main.startColor = new ParticleSystem.MinMaxGradient(color);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.gravityModifier = -0.01f;
            main.maxParticles = 20;

            var emission = ps.emission;
            // From 0.6 motes per second at t 0 to 3.8 at t 1.
            emission.rateOverTime = 0.6f + t * 3.2f;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            // Emits from the outer 40% of a sphere at 80% of the radius, never below 0.1.
            shape.radius = Mathf.Max(0.1f, radius * 0.8f);
            shape.radiusThickness = 0.4f;

            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.orbitalX = 0f;
            vel.orbitalY = 0.55f;
            vel.orbitalZ = 0f;
            vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.y = new ParticleSystem.MinMaxCurve(0.02f, 0.08f);
            vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);

            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(SeidrVfx.FadeGradient());

            var psr = go.GetComponent<ParticleSystemRenderer>();
            if (psr == null) psr = go.AddComponent<ParticleSystemRenderer>();
            // Same clamped tier glyph as the rune aura, drawn additively.
            var mat = SeidrVfx.Material(Art.RuneGlyph(RuneIds[Mathf.Clamp((int)_tier, 0, RuneIds.Length - 1)]).texture, color, true);
            if (mat != null)
            {
                _materials.Add(mat);
                psr.sharedMaterial = mat;
            }
            psr.renderMode = ParticleSystemRenderMode.Billboard;
            psr.alignment = ParticleSystemRenderSpace.View;
            psr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            psr.receiveShadows = false;

            ps.Play();
        }

        /// <summary>
        /// Destroys all tracked effect objects and materials and empties both lists; Unity destroys
        /// them at the end of the frame, so old and new effects can coexist until then.
        /// </summary>
        private void ClearEffects()
        {
            for (var i = 0; i < _effects.Count; i++)
            {
                if (_effects[i] != null) UnityEngine.Object.Destroy(_effects[i]);
            }
            _effects.Clear();

            for (var i = 0; i < _materials.Count; i++)
            {
                if (_materials[i] != null) UnityEngine.Object.Destroy(_materials[i]);
            }
            _materials.Clear();
        }

        /// <summary>
        /// Releases every effect and material when the component is removed or its host is
        /// destroyed.
        /// </summary>
        private void OnDestroy()
        {
            ClearEffects();
        }
    }

    /// <summary>Attached to dropped enchanted items; emits a small element-matched aura in the world.</summary>
    public sealed class SeidrAura : MonoBehaviour
    {
        private ItemDrop _drop;
        private Light _light;
        /// <summary>
        /// Time of the next poll of the item's enchantment.
        /// </summary>
        private float _nextCheck;
        /// <summary>
        /// Accumulated time driving the light flicker.
        /// </summary>
        private float _phase;
        /// <summary>
        /// Zero means no enchantment glow, and Update then leaves the light untouched.
        /// </summary>
        private float _baseIntensity;

        /// <summary>
        /// Creates an unlit point light 0.3 above the item, then checks the item at once instead of
        /// waiting for the first poll.
        /// </summary>
        private void Awake()
        {
            _drop = GetComponent<ItemDrop>();

            var lightGo = new GameObject("SeidrAuraLight");
            lightGo.transform.SetParent(transform, false);
            lightGo.transform.localPosition = new Vector3(0f, 0.3f, 0f);
            _light = lightGo.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.range = 2.2f;
            _light.intensity = 0f;
            _light.shadows = LightShadows.None;
            _light.color = new Color(1f, 0.82f, 0.45f);

            Refresh();
        }

        private void Update()
        {
            // Polls every 0.6 seconds, so enchantment or setting changes appear within that time.
            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + 0.6f;
                Refresh();
            }

            if (_light != null && _baseIntensity > 0f)
            {
                _phase += Time.deltaTime;
                // The multiplier swings between 0.88 and 1.0: a base of 0.5 flickers between 0.44
                // and 0.5.
                _light.intensity = _baseIntensity * (0.94f + Mathf.Sin(_phase * 2f) * 0.06f);
            }
        }

        /// <summary>
        /// Removes the aura and darkens the light when the level is zero or less or the aura
        /// setting is off; an absent setting counts as enabled.
        /// </summary>
        private void Refresh()
        {
            if (_drop == null || _drop.m_itemData == null) return;
            var data = SeidrData.Load(_drop.m_itemData);
            if (data.Level <= 0 || (Settings.EnableAura != null ? !Settings.EnableAura.Value : false))
            {
                SeidrEquipVfx.Remove(gameObject);
                _baseIntensity = 0f;
                if (_light != null) _light.intensity = 0f;
                return;
            }

            // Attach's change check means repeated polls rebuild particles only when the item's
            // values changed.
            SeidrEquipVfx.Attach(gameObject, _drop.m_itemData);

            ItemTiers.TryGet(_drop.m_itemData, out var tier);
            var baseColor = Art.Hex(Scrolls.Color(tier));
            // Level 10 with a configured maximum of 20 gives 0.5.
            var intensity = Mathf.Clamp01(data.Level / (float)Mathf.Max(1, Settings.MaxLevel.Value));
            _light.color = baseColor;
            // Grows 0.07 per level: level 10 gives 2.6, and from level 28 it stays at 3.8.
            _light.range = 1.9f + Mathf.Min(1.9f, data.Level * 0.07f);
            // Level 10 at intensity 0.5 adds 0.22 + 0.10 = 0.32, giving 0.56; the addition is
            // capped at 0.45, so the most is 0.69.
            _baseIntensity = 0.24f + Mathf.Min(0.45f, data.Level * 0.022f + intensity * 0.20f);
            _light.intensity = _baseIntensity;
        }
    }

    /// <summary>
    /// Keeps equipment glow current on a player. The local player publishes his equipped glows;
    /// every player (local and remote) then applies what is currently published.
    /// </summary>
    public sealed class SeidrPlayerAura : MonoBehaviour
    {
        private Player _player;
        private float _nextCheck;

        private void Awake()
        {
            _player = GetComponent<Player>();
        }

        /// <summary>
        /// Every 0.6 seconds, the local player publishes equipped glows, then every player applies
        /// the published glow and refreshes back items.
        /// </summary>
        private void Update()
        {
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + 0.6f;
            if (_player == null) return;

            // Only the local player's instance publishes; remote players only apply what is
            // published.
            if (_player == Player.m_localPlayer) SeidrEquipmentGlow.Publish(_player);
            SeidrEquipmentGlow.Apply(_player);
            // Also refresh the player's Seidr back items.
            SeidrBackItems.Refresh(_player);
        }
    }
}
