// Stand-in for the Unity engine: AnimationCurve, Keyframe and Gradient, holding their keys and evaluating plainly.
using System;

namespace UnityEngine
{
    [Serializable]
    public partial struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    [Serializable]
    public partial class AnimationCurve
    {
        public Keyframe[] keys = Array.Empty<Keyframe>();
        public AnimationCurve(params Keyframe[] keys) { this.keys = (Keyframe[])(keys ?? Array.Empty<Keyframe>()).Clone(); Array.Sort(this.keys, (a, b) => a.time.CompareTo(b.time)); }
        // Eased (flat-tangent) steps between keys; the end values hold outside the keys.
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 0; i + 1 < keys.Length; i++)
            {
                var a = keys[i]; var b = keys[i + 1];
                if (time > b.time) continue;
                float dt = b.time - a.time;
                if (dt <= 0f) return b.value;
                float t = (time - a.time) / dt;
                // This is smoothstep, since the stub's keys have no tangents: keys (0,0) and
                // (1,10) at time 0.25 give 10 × 0.0625 × 2.5 = 1.5625, which matches Unity only
                // when both tangents are flat.
                return a.value + (b.value - a.value) * t * t * (3f - 2f * t);
            }
            return keys[keys.Length - 1].value;
        }
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    [Serializable]
    public partial struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public partial struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }


    [Serializable]
    public partial class Gradient
    {
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = (GradientColorKey[])colorKeys.Clone();
            this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
            Array.Sort(this.colorKeys, (a, b) => a.time.CompareTo(b.time));
            Array.Sort(this.alphaKeys, (a, b) => a.time.CompareTo(b.time));
        }
        public Color Evaluate(float time)
        {
            Color c = Color.white; float alpha = 1f;
            if (colorKeys.Length > 0)
            {
                c = colorKeys[colorKeys.Length - 1].color;
                if (time <= colorKeys[0].time) c = colorKeys[0].color;
                else
                    for (int i = 0; i + 1 < colorKeys.Length; i++)
                        if (time <= colorKeys[i + 1].time)
                        {
                            var a = colorKeys[i]; var b = colorKeys[i + 1];
                            // The stub has no gradient mode, so colours always blend linearly, as
                            // in Unity's Blend mode.
                            c = Color.Lerp(a.color, b.color, b.time > a.time ? (time - a.time) / (b.time - a.time) : 1f);
                            break;
                        }
            }
            if (alphaKeys.Length > 0)
            {
                alpha = alphaKeys[alphaKeys.Length - 1].alpha;
                if (time <= alphaKeys[0].time) alpha = alphaKeys[0].alpha;
                else
                    for (int i = 0; i + 1 < alphaKeys.Length; i++)
                        if (time <= alphaKeys[i + 1].time)
                        {
                            var a = alphaKeys[i]; var b = alphaKeys[i + 1];
                            alpha = Mathf.Lerp(a.alpha, b.alpha, b.time > a.time ? (time - a.time) / (b.time - a.time) : 1f);
                            break;
                        }
            }
            c.a = alpha;
            return c;
        }
    }
}
