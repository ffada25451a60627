/*
 * Lazily creates two procedural white alpha textures and a particle shader and caches them in
 * static fields, then builds a new transparent material on every Material call. Material sets each
 * shader property only when the found shader exposes it, so it works across the fallback shaders.
 * Renderer lookup helpers and a shared fade gradient complete the set.
 */
using UnityEngine;

namespace SeidrEnchanting
{
    internal static class SeidrVfx
    {
        private static Shader _particleShader;
        private static Texture2D _softTexture;
        private static Texture2D _streakTexture;

        /// <summary>
        /// Unity's overloaded null check makes a destroyed texture get rebuilt. Hide-and-don't-save
        /// flags keep the texture out of the hierarchy and stop scene changes from unloading it.
        /// The field is set before the pixels are filled.
        /// </summary>
        public static Texture2D StreakTexture
        {
            get
            {
                if (_streakTexture != null)
                {
                    return _streakTexture;
                }

                Texture2D tex = new Texture2D(64, 16, TextureFormat.RGBA32, false);
                tex.name = "SeidrStreakParticle";
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.hideFlags = HideFlags.HideAndDontSave;
                _streakTexture = tex;

                Color[] pixels = new Color[64 * 16];
                for (int y = 0; y < 16; y++)
                {
                    // Across the blade: a thin, bright core that fades out a
                    // little further away than a normal round spark would.
                    float across = Mathf.Abs(((y + 0.5f) - 8f) / 8f);
                    // Row 0 lies 0.9375 from the centre and keeps an alpha of about 0.004, while
                    // rows 7 and 8 reach about 0.88.
                    float thickness = Mathf.Clamp01(1f - across);
                    thickness *= thickness;

                    for (int x = 0; x < 64; x++)
                    {
                        // Along the blade: ease in and out so streaks fade at
                        // both ends instead of snapping.
                        float along = Mathf.Sin(((x + 0.5f) / 64f) * Mathf.PI);
                        // The 0.6 power lifts the ends: the first column's sine of about 0.025
                        // becomes about 0.11.
                        along = Mathf.Pow(Mathf.Clamp01(along), 0.6f);
                        pixels[(y * 64) + x] = new Color(1f, 1f, 1f, thickness * along);
                    }
                }

                _streakTexture.SetPixels(pixels);

                _streakTexture.Apply();

                return _streakTexture;
            }
        }

        public static Texture2D SoftTexture
        {
            get
            {
                if (_softTexture != null)
                {
                    return _softTexture;
                }

                Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                tex.name = "SeidrSoftParticle";
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.hideFlags = HideFlags.HideAndDontSave;
                _softTexture = tex;

                Color[] pixels = new Color[64 * 64];

                for (int y = 0; y < 64; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        float dx = (x + 0.5f - 32f) / 32f;
                        float dy = (y + 0.5f - 32f) / 32f;
                        // Alpha is the squared falloff of normalized distance from the centre,
                        // reaching zero at the inscribed circle and beyond, so corners stay
                        // transparent.
                        float d = Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy));
                        float a = 1f - d;
                        a *= a;
                        pixels[(y * 64) + x] = new Color(1f, 1f, 1f, a);
                    }
                }

                _softTexture.SetPixels(pixels);

                _softTexture.Apply();

                return _softTexture;
            }
        }

        /// <summary>
        /// Searches every loaded shader for the particle shader by name, ignoring case, and falls
        /// back to a chain of Shader.Find names. A null result is not cached, so the search and
        /// warning repeat on every call.
        /// </summary>
        public static Shader ParticleShader()
        {
            if (_particleShader != null)
            {
                return _particleShader;
            }

            foreach (Shader candidate in Resources.FindObjectsOfTypeAll<Shader>())
            {
                if (candidate != null
                    && string.Equals(
                        candidate.name,
                        "Particles/Standard Unlit",
                        System.StringComparison.OrdinalIgnoreCase))
                {
                    _particleShader = candidate;
                    return _particleShader;
                }
            }

            _particleShader =
                Shader.Find("Particles/Standard Unlit")
                ?? Shader.Find("Sprites/Default")
                ?? Shader.Find("Unlit/Transparent")
                ?? Shader.Find("Standard");

            if (_particleShader == null)
            {
                Plugin.Log.LogWarning("SeidrVfx: не найден шейдер для частиц.");
            }

            return _particleShader;
        }

        /// <summary>
        /// Each call returns a new material that the caller owns. A null texture is replaced by the
        /// built-in white texture. Emission is 1.7 times the colour.
        /// </summary>
        public static Material Material(
            Texture2D texture,
            Color color,
            bool additive)
        {
            Shader shader = ParticleShader();

            if (shader == null)
            {
                return null;
            }

            Material material = new Material(shader);
            material.name = "SeidrVfxMaterial";

            if (material.HasProperty("_MainTex"))
            {
                material.SetTexture(
                    "_MainTex",
                    texture != null ? texture : Texture2D.whiteTexture);
            }

            if (material.HasProperty("_BaseMap"))
            {
                material.SetTexture(
                    "_BaseMap",
                    texture != null ? texture : Texture2D.whiteTexture);
            }

            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", color);
            }

            material.SetColor("_Color", color);

            // Particles are visual effects: give them an emissive colour and
            // an unlit, transparent, double-sided setup.
            material.SetColor("_EmissionColor", color * 1.7f);
            material.SetColor("_EmissiveColor", color * 1.7f);
            material.EnableKeyword("_EMISSION");

            if (material.HasProperty("_EmissionEnabled"))
            {
                material.SetFloat("_EmissionEnabled", 1f);
            }

            material.EnableKeyword("_ALPHABLEND_ON");
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            material.DisableKeyword("_ALPHATEST_ON");

            if (material.HasProperty("_Mode"))
            {
                material.SetFloat("_Mode", additive ? 4f : 3f);
            }

            if (material.HasProperty("_SrcBlend"))
            {
                material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            }

            // The source is weighted by alpha; additive adds it onto the background, while
            // otherwise it blends over with one minus alpha.
            if (material.HasProperty("_DstBlend"))
            {
                material.SetInt(
                    "_DstBlend",
                    additive
                        ? (int)UnityEngine.Rendering.BlendMode.One
                        : (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            }

            // No depth writes and no culling, so overlapping particles do not hide each other and
            // both faces draw.
            if (material.HasProperty("_ZWrite"))
            {
                material.SetInt("_ZWrite", 0);
            }

            if (material.HasProperty("_Cull"))
            {
                material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            }

            if (material.HasProperty("_LightingEnabled"))
            {
                material.SetFloat("_LightingEnabled", 0f);
            }

            if (material.HasProperty("_ColorMode"))
            {
                material.SetFloat("_ColorMode", 0f);
            }

            if (material.HasProperty("_SoftParticlesEnabled"))
            {
                material.SetFloat("_SoftParticlesEnabled", 0f);
            }

            if (material.HasProperty("_CameraFadingEnabled"))
            {
                material.SetFloat("_CameraFadingEnabled", 0f);
            }

            // The transparent queue draws after the opaque blade.
            material.renderQueue = 3000;
            return material;
        }

        /// <summary>
        /// Prefers a MeshRenderer over a SkinnedMeshRenderer, searching the host and its children,
        /// inactive ones included.
        /// </summary>
        public static Renderer FindRenderer(GameObject host)
        {
            if (host == null)
            {
                return null;
            }

            Renderer renderer =
                host.GetComponentInChildren<MeshRenderer>(true);

            if (renderer == null)
            {
                renderer = host.GetComponentInChildren<SkinnedMeshRenderer>(true);
            }

            return renderer;
        }

        public static Vector3 LocalCenter(GameObject host)
        {
            Renderer renderer = FindRenderer(host);
            if (renderer == null)
            {
                return Vector3.zero;
            }

            return host.transform.InverseTransformPoint(renderer.bounds.center);
        }

        /// <summary>
        /// Divides the larger horizontal world extent by the host's largest absolute scale, at
        /// least 0.01, takes 90% and clamps between fallback and 0.55. Extents of 0.4 and 0.2 at
        /// scale 2 give 0.18.
        /// </summary>
        public static float LocalRadius(GameObject host, float fallback)
        {
            Renderer renderer = FindRenderer(host);
            if (renderer == null)
            {
                return fallback;
            }

            Vector3 e = renderer.bounds.extents;
            Vector3 s = host.transform.lossyScale;
            float scale = Mathf.Max(
                0.01f,
                Mathf.Max(
                    Mathf.Abs(s.x),
                    Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))));

            return Mathf.Clamp(Mathf.Max(e.x, e.z) / scale * 0.9f, fallback, 0.55f);
        }

        /// <summary>
        /// White colour keys leave colour unchanged wherever it multiplies, while alpha fades in by
        /// 12% and holds until 65%.
        /// </summary>
        public static Gradient FadeGradient()
        {
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(Color.white, 1f),
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.12f),
                    new GradientAlphaKey(1f, 0.65f),
                    new GradientAlphaKey(0f, 1f),
                });

            return gradient;
        }
    }
}
