/*
 * Builds and maintains particle effects on enchanted gear, and a light on dropped items.
 * SeidrEquipVfx.Attach reads an item's SeidrData and, when its level is above zero, adds or reuses
 * the component and calls Configure. Configure caches the item, level, tier, armor flag and
 * elemental bonuses, and calls Rebuild only when one of these changes. Rebuild destroys every
 * child system and material it recorded, then builds a rune aura for armor, a donor blade effect
 * or per-element layers for weapons, or a mote aura as the fallback. SeidrAura and SeidrPlayerAura
 * poll every 0.6 seconds to keep the drop effects and the player glow current.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeidrEnchanting
{
    /// <summary>
    /// Owns every particle GameObject and material it creates through _effects and _materials, so
    /// removing the component tears all of them down in OnDestroy.
    /// </summary>
    public sealed class SeidrEquipVfx : MonoBehaviour
    {
        /// <summary>
        /// Child systems built by NewSystem or BuildStatusVfx, destroyed and cleared together in
        /// ClearEffects.
        /// </summary>
        private readonly List<GameObject> _effects = new List<GameObject>();
        /// <summary>
        /// Materials assigned to renderers here, destroyed with the effects so a rebuild does not
        /// leave the previous set behind.
        /// </summary>
        private readonly List<Material> _materials = new List<Material>();
        private ItemDrop.ItemData _item;
        /// <summary>
        /// Starts at -1 so it can never match a positive data.Level, which makes the first
        /// Configure call with an enchanted item always rebuild.
        /// </summary>
        private int _level = -1;
        private ScrollTier _tier;
        private bool _armor;
        private float _fire;
        private float _frost;
        private float _lightning;
        private float _poison;
        /// <summary>
        /// Values of zero or below mean the radius is measured from the host through
        /// SeidrVfx.LocalRadius instead.
        /// </summary>
        private float _radiusOverride = -1f;
        private static readonly string[] RuneIds = { "fehu", "uruz", "thurisaz", "ansuz", "raidho", "kenaz", "gebo", "algiz" };

        /// <summary>
        /// A missing item or a level of zero or below removes any existing component instead of
        /// leaving stale effects. Calling without radiusOverride stores -1, which clears a previous
        /// override on the next rebuild.
        /// </summary>
        public static void Attach(GameObject host, ItemDrop.ItemData item, float radiusOverride = -1f)
        {
            if (host == null) return;
            if (item == null) { Remove(host); return; }
            var data = SeidrData.Load(item, create: false);
            if (data.Level <= 0) { Remove(host); return; }
            var vfx = host.GetComponent<SeidrEquipVfx>();
            if (vfx == null) vfx = host.AddComponent<SeidrEquipVfx>();
            vfx._radiusOverride = radiusOverride;
            vfx.Configure(item, data);
        }

        public static void Remove(GameObject host)
        {
            if (host == null) return;
            var vfx = host.GetComponent<SeidrEquipVfx>();
            if (vfx != null) Object.Destroy(vfx);
        }

        /// <summary>
        /// The cache check is what lets pollers such as SeidrAura call Attach every 0.6 seconds
        /// without restarting the particles on each call.
        /// </summary>
        public void Configure(ItemDrop.ItemData item, SeidrData data)
        {
            // The unenchanted path clears the effects but still stores item and level, so a later
            // enchanted Configure sees a changed level and rebuilds. A null data is stored as
            // level 0.
            if (item == null || data == null || data.Level <= 0) { ClearEffects(); _item = item; _level = data != null ? data.Level : 0; return; }
            ScrollTier foundTier;
            var tier = ItemTiers.TryGet(item, out foundTier) ? foundTier : default(ScrollTier);
            var bonuses = data.GetBonuses();
            // Anything whose affix pool is not Weapon is treated as armor and gets the rune aura
            // in Rebuild.
            bool armor = Affixes.PoolFor(item) != AffixPool.Weapon;

            // Bonuses are compared with a 0.01 tolerance, so float drift from re-reading the data
            // does not force a rebuild.
            if (_item == item && _level == data.Level && _tier == tier && _armor == armor
                && Mathf.Abs(_fire - bonuses.Fire) <= 0.01f && Mathf.Abs(_frost - bonuses.Frost) <= 0.01f
                && Mathf.Abs(_lightning - bonuses.Lightning) <= 0.01f
                && Mathf.Abs(_poison - bonuses.Poison) <= 0.01f)
                return;

            _item = item; _level = data.Level; _tier = tier; _armor = armor;
            _fire = bonuses.Fire; _frost = bonuses.Frost; _lightning = bonuses.Lightning; _poison = bonuses.Poison;
            Rebuild();
        }

        private void Rebuild()
        {
            ClearEffects();
            if (_item == null || _level <= 0) return;
            // Level scaled into 0–1 with a cap at 20. Level 10 gives t = 0.5, and level 25 clamps
            // to 1.
            float t = Mathf.Clamp01(_level / 20f);
            Color color = Art.Hex(Scrolls.Color(_tier));
            // Moves 38% of the way from the soft gold toward the tier colour, which is tinted more
            // strongly as t grows.
            Color blended = Color.Lerp(Art.GoldSoft, SeidrPalette.Tint(color, t), 0.38f);
            Vector3 center = SeidrVfx.LocalCenter(gameObject);
            // The 0.18f is passed to LocalRadius as given when no positive override is set.
            float radius = _radiusOverride > 0f ? _radiusOverride : SeidrVfx.LocalRadius(gameObject, 0.18f);

            if (_armor)
            {
                BuildRuneAura(center, radius, blended, t);
                return;
            }

            // Data is loaded again here because Configure cached only the individual bonus fields,
            // while the donor builder takes the whole data and bonus objects.
            var data = SeidrData.Load(_item, create: false);
            var bonuses = data.GetBonuses();
            // Per-donor blade effects replace the plain element layers on weapons.
            if (SeidrDonorVfx.TryBuild(gameObject, _item, data, bonuses, t, _effects)) return;

            bool any = false;
            // Each element layer is added independently, so a weapon with fire and frost gets two
            // overlapping systems. Emission grows with both the bonus and the level. For fire 10
            // at level 10 the rate is 6 + 7 + 4.5 = 17.5 per second.
            if (_fire > 0.01f)
            {
                BuildElement("SeidrFire", center, radius, SeidrPalette.Fire,
                    6f + _fire * 0.7f + t * 9f, 0.035f, 0.095f, 0.45f, 1f, 0.22f, 0.65f, -0.05f, true, false);
                any = true;
            }
            if (_frost > 0.01f)
            {
                BuildElement("SeidrFrost", center, radius, SeidrPalette.Frost,
                    4f + _frost * 0.5f + t * 6f, 0.025f, 0.075f, 0.9f, 1.6f, 0.08f, 0.25f, -0.01f, true, false);
                any = true;
            }
            // Lightning combines the highest base rate with randomVelocity, so its particles
            // scatter in every direction instead of drifting upward.
            if (_lightning > 0.01f)
            {
                BuildElement("SeidrLightning", center, radius, SeidrPalette.Lightning,
                    12f + _lightning * 1.1f + t * 14f, 0.015f, 0.05f, 0.15f, 0.38f, 0.8f, 1.7f, 0f, true, true);
                any = true;
            }
            if (_poison > 0.01f)
            {
                // Poison spreads over a 10% wider radius and is the only element layer drawn
                // non-additively.
                BuildElement("SeidrPoison", center, radius * 1.1f, SeidrPalette.Poison,
                    3f + _poison * 0.35f + t * 4f, 0.1f, 0.24f, 1.5f, 2.8f, 0.04f, 0.16f, -0.01f, false, false);
                any = true;
            }
            // The mote aura is used only when no element bonus exceeds 0.01.
            if (!any) BuildMoteAura(center, radius, blended, t);
        }

        private bool BuildStatusVfx(string effectName, Vector3 center, float scale)
        {
            // A null setting counts as disabled here.
            if (Settings.UseGameStatusVfx == null || !Settings.UseGameStatusVfx.Value) return false;
            var db = ObjectDB.instance;
            if (db == null) return false;
            int hash = effectName switch
            {
                "Burning" => SEMan.s_statusEffectBurning,
                "Frost" => SEMan.s_statusEffectFrost,
                "Lightning" => SEMan.s_statusEffectLightning,
                "Poison" => SEMan.s_statusEffectPoison,
                "Spirit" => SEMan.s_statusEffectSpirit,
                _ => 0,
            };
            if (hash == 0) return false;
            var statusEffect = db.GetStatusEffect(hash);
            if (statusEffect == null || statusEffect.m_startEffects == null || statusEffect.m_startEffects.m_effectPrefabs == null)
                return false;

            EffectList.EffectData source = null;
            // Takes the first enabled prefab that is neither a sound entry prefixed "sfx_" nor a
            // name ending in _blue, _green or _red.
            foreach (var e in statusEffect.m_startEffects.m_effectPrefabs)
            {
                if (e == null || !e.m_enabled || e.m_prefab == null) continue;
                string pname = e.m_prefab.name;
                if (pname.StartsWith("sfx_", System.StringComparison.OrdinalIgnoreCase)) continue;
                if (pname.EndsWith("_blue", System.StringComparison.OrdinalIgnoreCase) ||
                    pname.EndsWith("_green", System.StringComparison.OrdinalIgnoreCase) ||
                    pname.EndsWith("_red", System.StringComparison.OrdinalIgnoreCase)) continue;
                source = e;
                break;
            }
            if (source == null) return false;

            var go = Object.Instantiate(source.m_prefab, this.transform, false);
            go.name = "SeidrStatus_" + effectName;
            go.transform.localPosition = center;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one * scale;

            // Components are matched by type name, and ZNetView, ZSFX, TimedDestruction and
            // StatusEffect are destroyed on the copy before it is kept as a child.
            foreach (var behaviour in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour == null) continue;
                string tn = behaviour.GetType().Name;
                if (tn == "ZNetView" || tn == "ZSFX" || tn == "TimedDestruction" || tn == "StatusEffect")
                    Object.Destroy(behaviour);
            }

            // Each system is forced into local-space, looping, hierarchy-scaled playback. Enabled
            // velocity-over-lifetime has every linear and orbital component zeroed.
            var systems = go.GetComponentsInChildren<ParticleSystem>(true);
            foreach (var ps in systems)
            {
                if (ps == null) continue;
                var main = ps.main;
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                main.loop = true;
                var velocity = ps.velocityOverLifetime;
                if (velocity.enabled)
                {
                    velocity.x = new ParticleSystem.MinMaxCurve(0f);
                    velocity.y = new ParticleSystem.MinMaxCurve(0f);
                    velocity.z = new ParticleSystem.MinMaxCurve(0f);
                    velocity.orbitalX = 0f;
                    velocity.orbitalY = 0f;
                    velocity.orbitalZ = 0f;
                }
                ps.Play(true);
            }

            foreach (var light in go.GetComponentsInChildren<Light>(true))
            {
                if (light == null) continue;
                // Light range follows the scale at 60%, while intensity drops to 8% of the
                // prefab's value.
                light.range *= scale * 0.6f;
                light.intensity *= 0.08f;
            }

            _effects.Add(go);
            return true;
        }

        /// <summary>
        /// Adds the new object to _effects before returning, so callers do not have to register it
        /// for cleanup.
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
        /// The element shape is sized from radius, the look from the size, lifetime and speed
        /// ranges, and the motion from gravity, additive and randomVelocity.
        /// </summary>
        private void BuildElement(string name, Vector3 center, float radius, Color color, float rate,
            float sizeMin, float sizeMax, float lifeMin, float lifeMax, float speedMin, float speedMax,
            float gravity, bool additive, bool randomVelocity)
        {
            var go = NewSystem(name, center);
            var ps = go.GetComponent<ParticleSystem>();
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speedMin, speedMax);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.startColor = new ParticleSystem.MinMaxGradient(color);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 360f * Mathf.Deg2Rad);
            main.gravityModifier = gravity;
            // Allows about four seconds' worth of emission. A rate of 17.5 rounds 70 to 70, while
            // rates under 5 hit the floor of 20 and rates above 60 hit the cap of 240.
            main.maxParticles = Mathf.Clamp(Mathf.RoundToInt(rate * 4f), 20, 240);

            var emission = ps.emission;
            emission.rateOverTime = rate;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            // The emitter sits on the outer quarter of a sphere at 65% of the item radius, never
            // smaller than 0.05.
            shape.radius = Mathf.Max(0.05f, radius * 0.65f);
            shape.radiusThickness = 0.25f;

            var velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            if (randomVelocity)
            {
                velocity.x = new ParticleSystem.MinMaxCurve(-0.7f, 0.7f);
                velocity.y = new ParticleSystem.MinMaxCurve(-0.4f, 0.8f);
                velocity.z = new ParticleSystem.MinMaxCurve(-0.7f, 0.7f);
            }
            else
            {
                velocity.x = new ParticleSystem.MinMaxCurve(0f);
                // Without random velocity the particles rise slowly, between 0.05 and 0.22 units
                // per second.
                velocity.y = new ParticleSystem.MinMaxCurve(0.05f, 0.22f);
                velocity.z = new ParticleSystem.MinMaxCurve(0f);
            }

            var colors = ps.colorOverLifetime;
            colors.enabled = true;
            colors.color = new ParticleSystem.MinMaxGradient(SeidrVfx.FadeGradient());

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Particles grow from 35% to full size with an ease-in-out curve across their
            // lifetime.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.35f, 1f, 1f));
            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-0.6f, 0.6f);

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            if (renderer == null) renderer = go.AddComponent<ParticleSystemRenderer>();
            var mat = SeidrVfx.Material(SeidrVfx.SoftTexture, color, additive);
            // A null material leaves the renderer with its default material and is not recorded.
            if (mat != null) { _materials.Add(mat); renderer.sharedMaterial = mat; }
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.alignment = ParticleSystemRenderSpace.View;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            ps.Play();
        }

        private void BuildRuneAura(Vector3 center, float radius, Color color, float t)
        {
            var go = NewSystem("SeidrRuneAura", center);
            var ps = go.GetComponent<ParticleSystem>();
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(3.2f, 5.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.01f, 0.05f);
            // Rune glyphs grow with level, from 0.055 at t = 0 to 0.11 at t = 1, with about
            // ±15–20% variation around that size.
            float size = Mathf.Lerp(0.055f, 0.11f, t);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.8f, size * 1.15f);
            main.startColor = new ParticleSystem.MinMaxGradient(color);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 360f * Mathf.Deg2Rad);
            main.gravityModifier = 0f;
            // Level 1 gives 9, raised to the floor of 10. Level 15 gives 23, and level 20 or above
            // reaches the cap of 28.
            main.maxParticles = Mathf.Clamp(8 + _level, 10, 28);

            var emission = ps.emission;
            // Emission runs from 0.7 per second at t = 0 to 3.1 per second at full level.
            emission.rateOverTime = 0.7f + t * 2.4f;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = Mathf.Max(0.12f, radius);
            shape.radiusThickness = 0.2f;

            var velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            velocity.orbitalX = 0f;
            // The orbit about the local Y axis makes the runes circle the item while they rise
            // slowly.
            velocity.orbitalY = 0.35f;
            velocity.orbitalZ = 0f;
            velocity.x = new ParticleSystem.MinMaxCurve(0f);
            velocity.y = new ParticleSystem.MinMaxCurve(0.02f, 0.07f);
            velocity.z = new ParticleSystem.MinMaxCurve(0f);

            var colors = ps.colorOverLifetime;
            colors.enabled = true;
            colors.color = new ParticleSystem.MinMaxGradient(SeidrVfx.FadeGradient());

            var sz = ps.sizeOverLifetime;
            sz.enabled = true;
            sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.4f, 1f, 1f));
            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-0.55f, 0.55f);

            // The tier's integer value picks the glyph. Values outside 0–7 clamp to the first or
            // last entry of RuneIds.
            var rune = Art.RuneGlyph(RuneIds[Mathf.Clamp((int)_tier, 0, RuneIds.Length - 1)]);
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            if (renderer == null) renderer = go.AddComponent<ParticleSystemRenderer>();
            var mat = SeidrVfx.Material(rune.texture, color, additive: true);
            if (mat != null) { _materials.Add(mat); renderer.sharedMaterial = mat; }
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.alignment = ParticleSystemRenderSpace.View;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            ps.Play();
        }

        /// <summary>
        /// Fallback aura for weapons with no donor effect and no element bonus. It uses the same
        /// tier rune glyph with a fixed 20-particle cap and a faster orbit than the armor aura.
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
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 360f * Mathf.Deg2Rad);
            main.gravityModifier = -0.01f;
            main.maxParticles = 20;

            var emission = ps.emission;
            // Emission ranges from 0.6 per second at t = 0 to 3.8 per second at t = 1.
            emission.rateOverTime = 0.6f + t * 3.2f;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = Mathf.Max(0.1f, radius * 0.8f);
            shape.radiusThickness = 0.4f;

            var velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            velocity.orbitalX = 0f;
            velocity.orbitalY = 0.55f;
            velocity.orbitalZ = 0f;
            velocity.x = new ParticleSystem.MinMaxCurve(0f);
            velocity.y = new ParticleSystem.MinMaxCurve(0.02f, 0.08f);
            velocity.z = new ParticleSystem.MinMaxCurve(0f);

            var colors = ps.colorOverLifetime;
            colors.enabled = true;
            colors.color = new ParticleSystem.MinMaxGradient(SeidrVfx.FadeGradient());

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            if (renderer == null) renderer = go.AddComponent<ParticleSystemRenderer>();
            var rune = Art.RuneGlyph(RuneIds[Mathf.Clamp((int)_tier, 0, RuneIds.Length - 1)]);
            var mat = SeidrVfx.Material(rune.texture, color, additive: true);
            if (mat != null) { _materials.Add(mat); renderer.sharedMaterial = mat; }
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.alignment = ParticleSystemRenderSpace.View;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            ps.Play();
        }

        /// <summary>
        /// Null checks skip entries that Unity has already destroyed, for example along with the
        /// host. Both lists are then emptied so later builds start from zero.
        /// </summary>
        private void ClearEffects()
        {
            for (int i = 0; i < _effects.Count; i++)
                if (_effects[i] != null) Destroy(_effects[i]);
            _effects.Clear();
            for (int i = 0; i < _materials.Count; i++)
                if (_materials[i] != null) Destroy(_materials[i]);
            _materials.Clear();
        }

        private void OnDestroy() { ClearEffects(); }
    }

    /// <summary>
    /// Gives a dropped item a tier-coloured point light and attaches or removes SeidrEquipVfx on
    /// the same object as the item's level or the aura setting changes.
    /// </summary>
    public sealed class SeidrAura : MonoBehaviour
    {
        private ItemDrop _drop;
        private Light _light;
        private float _nextCheck;
        private float _phase;
        private float _baseIntensity;

        private void Awake()
        {
            _drop = GetComponent<ItemDrop>();
            // The light lives on its own child, 0.3 units above the drop. It starts at zero
            // intensity until Refresh finds an enchanted item.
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
            // Checks the item at most every 0.6 seconds instead of every frame.
            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + 0.6f;
                Refresh();
            }

            // A base intensity of zero marks the aura as off, so the pulse is skipped and the
            // light stays dark.
            if (_light != null && _baseIntensity > 0f)
            {
                _phase += Time.deltaTime;
                // Intensity oscillates between 88% and 100% of the base, with a period of π
                // seconds.
                _light.intensity = _baseIntensity * (0.94f + Mathf.Sin(_phase * 2f) * 0.06f);
            }
        }

        private void Refresh()
        {
            if (_drop == null || _drop.m_itemData == null) return;
            var data = SeidrData.Load(_drop.m_itemData, create: false);
            // A null EnableAura setting counts as enabled, so only an explicit false turns the
            // aura off.
            bool enabled = data.Level > 0 && (Settings.EnableAura == null || Settings.EnableAura.Value);

            if (!enabled)
            {
                SeidrEquipVfx.Remove(gameObject);
                _baseIntensity = 0f;
                if (_light != null) _light.intensity = 0f;
                return;
            }

            // Called on every refresh, and Configure's cache check keeps unchanged items from
            // rebuilding their particles.
            SeidrEquipVfx.Attach(gameObject, _drop.m_itemData);

            ScrollTier foundTier;
            var tier = ItemTiers.TryGet(_drop.m_itemData, out foundTier) ? foundTier : default(ScrollTier);
            var col = Art.Hex(Scrolls.Color(tier));
            float t = Mathf.Clamp01(data.Level / 20f);
            _light.color = col;
            // Range grows 0.07 per level on top of 1.9, up to 3.8. Level 10 gives 2.6, and the cap
            // is reached at level 28 or above.
            _light.range = 1.9f + Mathf.Min(1.9f, data.Level * 0.07f);
            // Level 10 gives 0.22 + 0.1 = 0.32 added to 0.24, for 0.56. By level 20, 0.44 + 0.2
            // exceeds the 0.45 cap, so the base tops out at 0.69.
            _baseIntensity = 0.24f + Mathf.Min(0.45f, data.Level * 0.022f + t * 0.2f);
            _light.intensity = _baseIntensity;
        }
    }

    /// <summary>
    /// Re-applies SeidrEquipmentGlow to the player on the same 0.6-second cadence as SeidrAura.
    /// </summary>
    public sealed class SeidrPlayerAura : MonoBehaviour
    {
        private Player _player;
        private float _nextCheck;

        private void Awake() { _player = GetComponent<Player>(); }

        private void Update()
        {
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + 0.6f;
            // A host without a Player component leaves _player null and never calls Apply.
            if (_player != null) SeidrEquipmentGlow.Apply(_player);
        }
    }
}
