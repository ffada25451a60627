/*
 * Turns an item prefab into a glowing marker. Attach stores a color, icon settings and three
 * materials on the prefab. Each spawned copy then builds its own child quads in Awake: a
 * camera-facing beam and a wider halo, a flat ground glow, and a floating sprite icon with a glow
 * behind it. LateUpdate animates them every frame from one pulse value driven by a per-instance
 * random phase, and recolors them through property blocks so the shared materials are not changed.
 * The quad mesh and both procedural textures are static, built lazily once and reused by every
 * marker.
 */
using UnityEngine;

namespace SeidrEnchanting
{
    // Визуальный ориентир для свитков и пыли:
    //   * вертикальный столб света (как Haldor) — квад с градиентной
    //     текстурой и материалом BeamMaterial;
    //   * ореол вокруг столба (halo) — шире и бледнее;
    //   * ground-glow на земле вокруг центра;
    //   * плавающая иконка на высоте груди с мягким сиянием.
    // Без мигания и лампочек, чтобы это выглядело как элемент игры, а не дебаг.
    internal sealed class LootBeam : MonoBehaviour
    {
        /// <summary>
        /// Unity's Color * float scales alpha as well as RGB, so every scaled copy of this color
        /// below also carries a lowered alpha, for example 0.85 for the beam material.
        /// </summary>
        public Color BeamColor = new Color(1.0f, 0.82f, 0.38f, 1f);
        /// <summary>
        /// The beam quad is centered at half of this value, so its bottom edge sits at the pivot:
        /// 2.2 gives a center at 1.1 and a span from 0 to 2.2.
        /// </summary>
        public float BeamHeight = 2.2f;
        /// <summary>
        /// Uniform local scale of the icon object; the icon glow is its child and scales with it.
        /// </summary>
        public float IconSize = 0.2f;
        /// <summary>
        /// Resting local height of the icon; LateUpdate bobs it 0.05 above and below this value.
        /// </summary>
        public float IconHeight = 0.55f;
        /// <summary>
        /// When set, this replaces the first icon from the item's shared data.
        /// </summary>
        public Sprite IconOverride;

        /// <summary>
        /// Set by Attach. When this or GlowMaterial is missing, Awake builds nothing but still
        /// hides the item's meshes.
        /// </summary>
        public Material BeamMaterial;
        /// <summary>
        /// Awake does not check this one; the halo quad simply takes whatever value is here.
        /// </summary>
        public Material HaloMaterial;
        public Material GlowMaterial;

        /// <summary>
        /// Static caches shared by every LootBeam, created on first use by the properties below.
        /// </summary>
        private static Texture2D _beamTexture;
        private static Texture2D _softTexture;
        private static Mesh _quad;

        private MeshRenderer _beam;
        private MeshRenderer _halo;
        private MeshRenderer _glow;
        private MeshRenderer _iconGlow;
        private SpriteRenderer _icon;
        private Transform _iconTransform;
        /// <summary>
        /// Per-renderer overrides that let each instance pulse its own color while all instances
        /// share the same materials.
        /// </summary>
        private MaterialPropertyBlock _beamBlock;
        private MaterialPropertyBlock _haloBlock;
        private MaterialPropertyBlock _glowBlock;
        /// <summary>
        /// Random offset from 0 to 2π added to every sine in LateUpdate, so neighbouring drops do
        /// not pulse and bob in step.
        /// </summary>
        private float _phase;

        /// <summary>
        /// Prepares a prefab so that instances spawned from it carry the beam settings. An existing
        /// LootBeam is reused rather than duplicated, so a second call only overwrites color, icon
        /// settings and materials. The materials come from the shared textures with the color
        /// scaled by 0.85, 0.30 and 0.60 for beam, halo and glow.
        /// </summary>
        public static void Attach(GameObject prefab, Color color, float iconSize = 0.2f, float iconHeight = 0.55f, Sprite iconOverride = null)
        {
            if (prefab == null) return;

            LootBeam beam = prefab.GetComponent<LootBeam>();
            if (beam == null) beam = prefab.AddComponent<LootBeam>();

            beam.BeamColor = color;
            beam.IconSize = iconSize;
            beam.IconHeight = iconHeight;
            beam.IconOverride = iconOverride;
            beam.BeamMaterial = SeidrVfx.Material(BeamTexture, color * 0.85f, true);
            beam.HaloMaterial = SeidrVfx.Material(BeamTexture, color * 0.30f, true);
            beam.GlowMaterial = SeidrVfx.Material(SoftTexture, color * 0.60f, true);
        }

        private void Awake()
        {
            // Drops under an item stand get no marker: the component removes itself before
            // touching any renderer.
            if (GetComponentInParent<ItemStand>() != null)
            {
                Destroy(this);
                return;
            }

            _phase = Random.value * Mathf.PI * 2f;

            // Must run before the Build calls, so the quads added there are not disabled along
            // with the item's own meshes.
            HideVanillaMesh();

            // Without the beam or glow material, only the hiding above takes effect. All renderer
            // fields stay null, and LateUpdate's null checks skip them.
            if (BeamMaterial == null || GlowMaterial == null)
            {
                return;
            }

            BuildBeam();
            BuildGroundGlow();
            BuildIcon();
        }

        // Спрятать родной меш предмета, чтобы лут читался как магический объект.
        // У некоторых предметов он лежит на дочернем объекте. Рендереры луча
        // сюда не попадают, потому что добавляются позже.
        private void HideVanillaMesh()
        {
            // The true argument includes inactive children, so their meshes remain disabled when
            // they are switched on later.
            MeshRenderer[] renderers = GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null) renderers[i].enabled = false;
            }
        }

        private void BuildBeam()
        {
            _beam = NewQuad("SeidrLootBeam");
            _beam.transform.SetParent(transform, false);
            // Centered at half the height with a Y scale equal to the height, so the unit quad
            // spans from the pivot up to BeamHeight; 0.9 is its width.
            _beam.transform.localPosition = new Vector3(0f, BeamHeight * 0.5f, 0f);
            _beam.transform.localScale = new Vector3(0.9f, BeamHeight, 1f);
            _beam.sharedMaterial = BeamMaterial;
            _beamBlock = new MaterialPropertyBlock();

            // Ореол: шире, бледная копия того же столба.
            _halo = NewQuad("SeidrLootHalo");
            _halo.transform.SetParent(transform, false);
            _halo.transform.localPosition = new Vector3(0f, BeamHeight * 0.5f, 0f);
            // 2.3 wide against the beam's 0.9 and 95% as tall, around the same center: with the
            // default 2.2 it spans about 0.055 to 2.145.
            _halo.transform.localScale = new Vector3(2.3f, BeamHeight * 0.95f, 1f);
            _halo.sharedMaterial = HaloMaterial;
            _haloBlock = new MaterialPropertyBlock();
        }

        // Ground-glow на земле: ищем мир лучом вниз, чтобы свечение лежало
        // ровно на поверхности, а не в воздухе.
        private void BuildGroundGlow()
        {
            _glow = NewQuad("SeidrLootGlow");
            _glow.transform.SetParent(transform, false);
            // Tilting 90 degrees about X lays the vertical quad flat on the ground.
            _glow.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // This size lasts only until the first LateUpdate, which replaces it with a pulsing
            // 1.672 to 1.78.
            _glow.transform.localScale = new Vector3(2.2f, 2.2f, 1f);
            _glow.sharedMaterial = GlowMaterial;
            _glowBlock = new MaterialPropertyBlock();

            // Casting from 0.5 above the pivot with a range of 4 finds ground from 0.5 above down
            // to 3.5 below the item, even when the pivot sits slightly inside the surface.
            Vector3 origin = transform.position + Vector3.up * 0.5f;
            int mask = LayerMask.GetMask("terrain", "static_solid", "Default", "piece");
            if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 4f, mask))
            {
                // The hit is converted into local space because the glow is a child; the 0.02 lift
                // keeps it just above the surface so the two do not flicker against each other.
                float localY = transform.InverseTransformPoint(hit.point).y;
                _glow.transform.localPosition = new Vector3(0f, localY + 0.02f, 0f);
            }
            else
            {
                // With no hit in range, the glow falls back to 0.3 below the pivot.
                _glow.transform.localPosition = new Vector3(0f, -0.3f, 0f);
            }
        }

        private void BuildIcon()
        {
            // With no override and no icon on the item, a warning is logged and the item gets a
            // beam but no floating icon.
            Sprite icon = IconOverride != null ? IconOverride : IconSprite();
            if (icon == null)
            {
                Plugin.Log.LogWarning("[Loot] нет иконки для " + name);
                return;
            }

            var go = new GameObject("SeidrLootIcon");
            go.transform.SetParent(transform, false);
            _iconTransform = go.transform;
            _iconTransform.localPosition = new Vector3(0f, IconHeight, 0f);
            _iconTransform.localScale = Vector3.one * IconSize;

            _icon = go.AddComponent<SpriteRenderer>();
            _icon.sprite = icon;
            _icon.sortingOrder = 10;

            _iconGlow = NewQuad("SeidrLootIconGlow");
            _iconGlow.transform.SetParent(_iconTransform, false);
            // After FaceCamera, the icon's +Z points away from the camera, so the 0.05 offset
            // places the glow just behind the sprite. It uses the ground-glow material but has no
            // property block, so it is only rescaled each frame, never tinted.
            _iconGlow.transform.localPosition = new Vector3(0f, 0f, 0.05f);
            _iconGlow.transform.localScale = new Vector3(2.2f, 2.2f, 1f);
            _iconGlow.sharedMaterial = GlowMaterial;
        }

        private Sprite IconSprite()
        {
            // Returns null when any link from the ItemDrop to its icon array is missing or the
            // array is empty; otherwise it returns the first icon.
            ItemDrop drop = GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData s = drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
            if (s == null || s.m_icons == null || s.m_icons.Length == 0)
            {
                return null;
            }
            return s.m_icons[0];
        }

        private void LateUpdate()
        {
            Camera cam = Camera.main;
            // With no main camera, nothing is turned, moved or tinted that frame.
            if (cam == null) return;

            // Луч и ореол всегда смотрят в камеру — фронтально, без боковых стен.
            FaceCamera(cam, _beam != null ? _beam.transform : null);
            FaceCamera(cam, _halo != null ? _halo.transform : null);

            // Иконка висит над центром: плавает и смотрит в камеру.
            if (_iconTransform != null)
            {
                FaceCamera(cam, _iconTransform);
                Vector3 local = _iconTransform.localPosition;
                // Bobs ±0.05 around IconHeight with angular speed 2, about one cycle every 3.14
                // seconds.
                local.y = IconHeight + Mathf.Sin(Time.time * 2f + _phase) * 0.05f;
                _iconTransform.localPosition = local;
            }

            // Pulse runs from 0.4 to 1.0, one cycle about every 2.6 seconds. Each renderer maps it
            // onto its own range of BeamColor: beam 0.772 to 1.0, halo 0.256 to 0.34, ground glow
            // 0.468 to 0.6.
            float pulse = 0.7f + 0.3f * Mathf.Sin(Time.time * 2.4f + _phase);
            Tint(_beam, _beamBlock, BeamColor * (0.62f + 0.38f * pulse));
            Tint(_halo, _haloBlock, BeamColor * (0.20f + 0.14f * pulse));
            Tint(_glow, _glowBlock, BeamColor * (0.38f + 0.22f * pulse));

            if (_glow != null)
            {
                // Spins around world Y at 12 degrees per second, one turn every 30 seconds; world
                // space keeps the spin about the vertical even though the quad itself is tilted.
                _glow.transform.Rotate(0f, 12f * Time.deltaTime, 0f, Space.World);
                // With pulse from 0.4 to 1.0, the size swings between 1.672 and 1.78, overriding
                // the 2.2 from BuildGroundGlow.
                float s = 1.6f + 0.18f * pulse;
                _glow.transform.localScale = new Vector3(s, s, 1f);
            }

            if (_iconGlow != null)
            {
                // 2.08 to 2.2 in icon space, so at the default IconSize of 0.2 the glow is about
                // 0.42 to 0.44 units wide.
                float s = 2.0f + 0.2f * pulse;
                _iconGlow.transform.localScale = new Vector3(s, s, 1f);
            }
        }

        // Разворачивает target (квад, ось +Z — лицевая) в сторону камеры.
        // Вертикальная ось остается вертикальной, чтобы столб не наклонялся.
        private static void FaceCamera(Camera cam, Transform target)
        {
            if (target == null) return;
            // The vector runs from the camera to the target, so LookRotation turns the quad's +Z
            // away from the viewer.
            Vector3 toCam = target.position - cam.transform.position;
            toCam.y = 0f;
            // Targets within 0.01 units of the camera horizontally would hand LookRotation a
            // near-zero vector, so they keep their previous rotation.
            if (toCam.sqrMagnitude > 0.0001f)
            {
                target.rotation = Quaternion.LookRotation(toCam);
            }
        }

        // Цвет квада: _Color и _BaseColor.
        private static void Tint(MeshRenderer renderer, MaterialPropertyBlock block, Color color)
        {
            if (renderer == null || block == null) return;
            // Both names are set so the tint applies whether the shader reads _Color or
            // _BaseColor; the block overrides these values on this renderer only.
            block.SetColor("_Color", color);
            block.SetColor("_BaseColor", color);
            renderer.SetPropertyBlock(block);
        }

        private static MeshRenderer NewQuad(string name)
        {
            var go = new GameObject(name);
            MeshFilter filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = QuadMesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            // With shadows off in both directions, the glowing quads neither cast onto the ground
            // nor darken themselves.
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return r;
        }

        // Квад в плоскости XY, лицом по +Z, размер 1.
        private static Mesh QuadMesh
        {
            get
            {
                // Built once and shared by every quad renderer through sharedMesh, so any change
                // here affects all markers.
                if (_quad != null) return _quad;
                _quad = new Mesh { name = "SeidrLootQuad" };
                _quad.vertices = new[]
                {
                    new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                    new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f)
                };
                _quad.uv = new[]
                {
                    new Vector2(0f, 0f), new Vector2(1f, 0f),
                    new Vector2(1f, 1f), new Vector2(0f, 1f)
                };
                // Two triangles, 0-2-1 and 0-3-2, cover the square split along the diagonal from
                // vertex 0 to vertex 2.
                _quad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
                _quad.RecalculateNormals();
                return _quad;
            }
        }

        // Вертикальный градиент, процедурно: яркое ядро по центру и мягкое
        // затухание к бокам и к верхушке. Текстуру кладем первым слоем
        // материала; тинт задает цвет.
        private static Texture2D BeamTexture
        {
            get
            {
                if (_beamTexture != null) return _beamTexture;

                // 96 by 256 texels; v runs from 0 at the bottom row to 1 at the top, and u from -1
                // at the left to 1 at the right.
                const int w = 96, h = 256;
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "SeidrLootBeamTex" };
                // Clamp stops the transparent edges from wrapping into the opposite side under
                // bilinear filtering.
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;

                var px = new Color[w * h];
                for (int y = 0; y < h; y++)
                {
                    float v = (y + 0.5f) / h;                        // 0 снизу, 1 сверху
                    float width = Mathf.Lerp(0.46f, 0.06f, v);       // конус кверху
                    float rise = Mathf.Pow(1f - v, 0.8f);            // крепче внизу
                    rise *= Mathf.Lerp(0.6f, 1f, Mathf.Clamp01(v * 6f)); // чуть выше основания

                    for (int x = 0; x < w; x++)
                    {
                        float u = (x + 0.5f) / w * 2f - 1f;
                        // At mid-height, v = 0.5, width is 0.26 and rise is 0.5^0.8 ≈ 0.57. The
                        // center texel gets 0.57 from the squared falloff plus 0.6 × 0.57 ≈ 0.34
                        // from the peak, alpha ≈ 0.92. Any texel with |u| ≥ 0.26 is fully
                        // transparent.
                        float core = Mathf.Clamp01(1f - Mathf.Abs(u) / width);
                        core = core * core;                          // квадратичное ложе
                        core = core * rise;
                        float center = Mathf.Clamp01(1f - Mathf.Abs(u) / (width * 0.28f));
                        core += center * rise * 0.6f;                // белый пик в центре
                        // RGB stays white so the material color alone sets the hue; only alpha
                        // carries the shape.
                        px[y * w + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(core));
                    }
                }

                tex.SetPixels(px);
                tex.Apply();
                _beamTexture = tex;
                return tex;
            }
        }

        // Мягкое пятно для свечения на земле: яркое ядро, светлая корка
        // около центра и мягкий ободок по краю.
        private static Texture2D SoftTexture
        {
            get
            {
                if (_softTexture != null) return _softTexture;

                // 128 by 128, with u and v both from -1 to 1, so r is the distance from the center
                // and reaches 1 at the edge midpoints.
                const int size = 128;
                var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "SeidrLootSoftTex" };
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;

                var px = new Color[size * size];
                for (int y = 0; y < size; y++)
                {
                    float v = (y + 0.5f) / size * 2f - 1f;           // -1 снизу, 1 сверху
                    for (int x = 0; x < size; x++)
                    {
                        float u = (x + 0.5f) / size * 2f - 1f;
                        float r = Mathf.Sqrt(u * u + v * v);
                        float a = Mathf.Clamp01(1f - r);
                        a *= a;                                      // квадратичное ядро
                        a += Mathf.Clamp01(1f - r * 2.6f) * 0.70f;   // яркая корка около центра
                        // Near the center, core and crust sum past 1 and clamp to 1. At r = 0.5
                        // only the core remains, 0.25. At r = 0.7 the rim adds 0.22 to 0.09,
                        // giving 0.31. Beyond r = 1, including the corners, alpha is 0.
                        a += Mathf.Clamp01(1f - Mathf.Abs(r - 0.7f) * 10f) * 0.22f; // мягкий ободок
                        px[y * size + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(a));
                    }
                }

                tex.SetPixels(px);
                tex.Apply();
                _softTexture = tex;
                return tex;
            }
        }
    }
}
