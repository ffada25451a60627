/*
 * Synthesizes the mod's sound effects once and plays them at the local player. Init renders each
 * effect into a mono 44.1 kHz AudioClip by sampling a function of time. The effects are built from
 * Bell tones, decaying sines and a sine-based noise, then passed through Soft to bound their
 * level. The play methods map outcomes and actions to those clips and scale them by the
 * sound-volume setting. Playback before Init, or with no local player, produces nothing.
 */
using System;
using UnityEngine;

namespace SeidrEnchanting;

public static class SeidrAudio
{
    private const int Rate = 44100;
    private const float TwoPi = 6.2831855f;

    private static AudioClip _success, _safeFail, _fail, _destroy, _salvage, _open;
    /// <summary>
    /// Guards Init so the clips are synthesized only once; it is set before building starts.
    /// </summary>
    private static bool _ready;

    public static void Init()
    {
        if (_ready)
            return;

        _ready = true;
        _success = Build("seidr_success", 1.7f, Success);
        _safeFail = Build("seidr_safe_fail", 0.7f, SafeFail);
        _fail = Build("seidr_fail", 0.85f, Fail);
        _destroy = Build("seidr_destroy", 1.1f, DestroySound);
        _salvage = Build("seidr_salvage", 0.7f, SalvageSound);
        _open = Build("seidr_open", 0.6f, OpenSound);
        Plugin.Log.LogInfo("Звуки Кузни синтезированы.");
    }

    /// <summary>
    /// Outcomes not listed produce no sound, and SafeFail and BlessedFail share one clip.
    /// </summary>
    public static void PlayResult(EnchantOutcome outcome)
    {
        switch (outcome)
        {
            case EnchantOutcome.Success:
                Play(_success, 0.75f);
                break;
            case EnchantOutcome.SafeFail:
            case EnchantOutcome.BlessedFail:
                Play(_safeFail, 0.70f);
                break;
            case EnchantOutcome.Downgrade:
                Play(_fail, 0.75f);
                break;
            case EnchantOutcome.Destroyed:
                Play(_destroy, 0.85f);
                break;
        }
    }

    public static void PlaySalvage()
    {
        Play(_salvage, 0.6f);
    }

    public static void PlayOpen()
    {
        Play(_open, 0.5f);
    }

    /// <summary>
    /// Reuses the success clip at a lower volume.
    /// </summary>
    public static void PlayCraft()
    {
        Play(_success, 0.4f);
    }

    private static void Play(AudioClip clip, float volume)
    {
        if (clip == null || Player.m_localPlayer == null)
            return;
        // Final volume is the per-clip level times the setting clamped to 0–1, defaulting to 0.8
        // when the setting is absent. For example, Success at 0.75 with the default gives 0.6, and
        // a setting of zero skips playback.
        float use = volume * Mathf.Clamp01(Settings.SoundVolume?.Value ?? 0.8f);
        if (use <= 0.001f)
            return;
        // Plays the clip one unit above the player's position.
        AudioSource.PlayClipAtPoint(
            clip,
            Player.m_localPlayer.transform.position + Vector3.up,
            use);
    }

    private static AudioClip Build(string name, float duration, Func<float, float> sample)
    {
        // The sample count rounds the duration up and is at least one; 0.7 s comes to about 30,870
        // samples.
        int n = Mathf.Max(1, Mathf.CeilToInt(duration * Rate));
        float[] data = new float[n];
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            // Each sample is clamped to [-1, 1] before it is stored.
            data[i] = Mathf.Clamp(sample(t), -1f, 1f);
        }

        AudioClip clip = AudioClip.Create(name, n, 1, Rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    private static float Success(float t)
    {
        float v = 0f;
        // Four tones in Hz start 0.105 s apart (at 0, 0.105, 0.21 and 0.315 s), followed by two
        // quieter, higher tones at 0.42 and 0.55 s.
        float[] light = { 587.33f, 739.99f, 880f, 1174.66f };
        for (int i = 0; i < light.Length; i++)
            v += Bell(t, i * 0.105f, light[i], 0.22f, 2.6f);

        v += Bell(t, 0.42f, 1760f, 0.055f, 4.2f);
        v += Bell(t, 0.55f, 2349.32f, 0.035f, 5.5f);
        return Soft(v);
    }

    private static float SafeFail(float t)
    {
        float env = Mathf.Exp(-t * 5.5f);
        float whisper = Noise(t) * 0.16f * env;
        float soft = Mathf.Sin(2f * Mathf.PI * 170f * t) * 0.12f * Mathf.Exp(-t * 9f);
        return Soft(whisper + soft);
    }

    private static float Fail(float t)
    {
        // These two bells pass their own harmonic weight instead of the default 0.32.
        float low1 = Bell(t, 0f, 246.94f, 0.22f, 5f, 0.15f);
        float low2 = Bell(t, 0.11f, 185f, 0.25f, 4.5f, 0.2f);
        float breakTone = Mathf.Sin(2f * Mathf.PI * 62f * t) * 0.28f * Mathf.Exp(-t * 6f);
        float grit = Noise(t) * 0.05f * Mathf.Exp(-t * 14f);
        return Soft(low1 + low2 + breakTone + grit);
    }

    private static float DestroySound(float t)
    {
        float boom = Mathf.Sin(2f * Mathf.PI * 52f * t) * 0.35f * Mathf.Exp(-t * 3.4f);
        float second = Mathf.Sin(2f * Mathf.PI * 78f * t) * 0.20f * Mathf.Exp(-t * 5f);
        float crack = Noise(t) * 0.22f * Mathf.Exp(-t * 6.5f);
        float edge = Bell(t, 0.04f, 392f, 0.08f, 7f);
        return Soft(boom + second + crack + edge);
    }

    private static float SalvageSound(float t)
    {
        float low = Bell(t, 0f, 1046.5f, 0.16f, 9f);
        float high = Bell(t, 0.03f, 1567.98f, 0.10f, 11f);
        float high2 = Bell(t, 0.06f, 2093f, 0.045f, 14f);
        float air = Noise(t) * 0.07f * Mathf.Exp(-t * 18f);
        return Soft(low + high + high2 + air);
    }

    private static float OpenSound(float t)
    {
        float a = Bell(t, 0f, 392f, 0.10f, 5f);
        float b = Bell(t, 0.08f, 587.33f, 0.08f, 5f);
        return Soft(a + b);
    }

    private static float Bell(float t, float start, float freq, float amp, float decay, float harmonic = 0.32f)
    {
        // Before its start time, a bell contributes silence.
        float local = t - start;
        if (local < 0f)
            return 0f;

        // Exponential decay is multiplied by a fast attack ramp that starts at zero, so a bell
        // begins without a jump. For example, 10 ms in, the ramp is 1 - e^-1.1 ≈ 0.67.
        float env = Mathf.Exp(-local * decay) * (1f - Mathf.Exp(-local * 110f));
        // Sums the fundamental and the second and third harmonics, weighted by harmonic and 0.35 ×
        // harmonic; with the default 0.32 that is 0.32 and 0.112.
        float tone = Mathf.Sin(TwoPi * freq * local)
                   + harmonic * Mathf.Sin(TwoPi * freq * 2f * local)
                   + harmonic * 0.35f * Mathf.Sin(TwoPi * freq * 3f * local);
        return amp * env * tone;
    }

    private static float Noise(float t)
    {
        float s = Mathf.Sin(t * 127.1f + 311.7f) * 43758.5453f;
        // Keeps the fractional part of a scaled sine and maps it from [0, 1) to [-1, 1), giving a
        // repeatable noise-like value for each t.
        return (s - Mathf.Floor(s)) * 2f - 1f;
    }

    private static float Soft(float v)
    {
        // tanh keeps the mix below 0.92 in magnitude while leaving small values nearly linear.
        return (float)Math.Tanh(v * 0.9f) * 0.92f;
    }
}
