// Stand-in for the Unity engine: the frame loop (EngineHost, the host-facing API), the simulated clock,
// coroutines, keyboard input and the screen.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // Host-facing API: the example and the tests drive the engine through it.
    public static partial class EngineHost
    {
        public const float FrameStep = 0.02f;
        internal static readonly List<MonoBehaviour> s_behaviours = new();
        internal static long s_tick;
        internal static double s_time, s_real;
        internal static int s_frame;
        internal static float s_delta = FrameStep;
        static readonly List<(Object obj, double at)> s_destroy = new();
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new();
        internal static readonly HashSet<KeyCode> s_held = new(), s_down = new();
        static readonly HashSet<KeyCode> s_queuedDown = new();

        public static int LiveObjectCount => GameObject.s_all.Count;
        public static int RunningCoroutines => Coroutine.s_running.Count;

        // One frame: Start (once), FixedUpdate, Update, coroutines, LateUpdate, end-of-frame coroutines, destroys.
        public static void Frame()
        {
            s_frame++;
            // The clock moves by a fixed step, not by wall time: each frame adds 0.02 × timeScale
            // to Time.time (0.01 at timeScale 0.5) and 0.02 to the unscaled clock, where Unity
            // measures the real time that passed.
            s_delta = FrameStep * Time.timeScale;
            s_time += s_delta;
            s_real += FrameStep;
            s_down.Clear();
            s_down.UnionWith(s_queuedDown);
            s_queuedDown.Clear();
            var list = s_behaviours.ToArray();
            foreach (var mb in list)
                if (!mb._dead && !mb._started && mb._awoken && mb.isActiveAndEnabled) { mb._started = true; Send(mb, "Start"); }
            // FixedUpdate runs exactly once per frame here, while Unity runs it as many times,
            // zero or more, as the elapsed time needs.
            Run(list, "FixedUpdate");
            Run(list, "Update");
            Coroutine.Step(0);
            Run(list, "LateUpdate");
            Coroutine.Step(1);
            for (int i = 0; i < s_destroy.Count; i++)
                if (s_destroy[i].at <= s_time + 1E-06) { var o = s_destroy[i].obj; s_destroy.RemoveAt(i--); DestroyNow(o); }
            s_down.Clear();
        }
        public static void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }

        // The key is down during the next frame only (GetKeyDown and GetKey true), then up again.
        public static void PressKey(KeyCode key) => s_queuedDown.Add(key);
        public static void HoldKey(KeyCode key, bool down)
        {
            if (down && s_held.Add(key)) s_queuedDown.Add(key);
            else if (!down) s_held.Remove(key);
        }

        static void Run(MonoBehaviour[] list, string method)
        {
            foreach (var mb in list) if (!mb._dead && mb._started && mb.isActiveAndEnabled) Send(mb, method);
        }

        internal static MethodInfo FindMethod(Type type, string name)
        {
            lock (s_methods)
            {
                if (s_methods.TryGetValue((type, name), out var m)) return m;
                for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return s_methods[(type, name)] = m;
            }
        }

        internal static void Send(MonoBehaviour target, string method)
        {
            var m = FindMethod(target.GetType(), method);
            if (m == null) return;
            try
            {
                // Any message that returns an IEnumerator is run as a coroutine here; Unity
                // accepts a coroutine for Start but not for Update or LateUpdate.
                if (m.Invoke(target, null) is IEnumerator routine && !target._dead && target.gameObject.activeInHierarchy) target.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static void Wake(MonoBehaviour mb)
        {
            if (!mb._awoken) { mb._awoken = true; Send(mb, "Awake"); }
            if (!mb._dead && mb.enabled && mb.gameObject.activeInHierarchy) Send(mb, "OnEnable");
        }

        internal static void ActivationChanged(GameObject go, bool nowActive)
        {
            foreach (var c in go._components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb._dead || go.activeInHierarchy != nowActive) continue;
                if (nowActive) Wake(mb);
                else
                {
                    if (mb._awoken && mb.enabled) Send(mb, "OnDisable");
                    foreach (var r in Coroutine.s_running.ToArray()) if (r._owner == mb) r.Stop();
                }
            }
            foreach (var child in go._transform._children.ToArray())
                if (child._gameObject._activeSelf) ActivationChanged(child._gameObject, nowActive);
        }

        internal static void ScheduleDestroy(Object obj, float t) => s_destroy.Add((obj, s_time + Math.Max(0f, t)));

        internal static void DestroyNow(Object o)
        {
            if (o is null || o._dead) return;
            if (o is GameObject go)
            {
                foreach (var child in go._transform._children.ToArray()) DestroyNow(child._gameObject);
                bool active = go.activeInHierarchy;
                foreach (var c in go._components.ToArray())
                    if (c is MonoBehaviour mb && mb._awoken && active && mb.enabled) Send(mb, "OnDisable");
                foreach (var c in go._components.ToArray()) Kill(c);
                go._transform._parent?._children.Remove(go._transform);
                go._dead = true;
                go.OnDestroyed();
            }
            else if (o is Component c)
            {
                if (c is Transform) { Debug.LogError("Destroying the transform component is not allowed."); return; }
                if (c is MonoBehaviour mb && mb._awoken && mb.isActiveAndEnabled) Send(mb, "OnDisable");
                Kill(c);
                c._gameObject?._components.Remove(c);
            }
            else { o._dead = true; o.OnDestroyed(); }
        }

        static void Kill(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                if (mb._awoken) Send(mb, "OnDestroy");
                foreach (var r in Coroutine.s_running.ToArray()) if (r._owner == mb) r.Stop();
                s_behaviours.Remove(mb);
            }
            c._dead = true;
            c.OnDestroyed();
        }
    }

    public static partial class Time
    {
        public static float time => (float)EngineHost.s_time;
        public static float deltaTime => EngineHost.s_delta;
        /// <summary>
        /// This is fixed at 0.02 and read-only; in Unity it defaults to 0.02 but can be set.
        /// </summary>
        public static float fixedDeltaTime => EngineHost.FrameStep;
        public static float unscaledTime => (float)EngineHost.s_real;
        public static float realtimeSinceStartup => (float)EngineHost.s_real;
        public static int frameCount => EngineHost.s_frame;
        public static float timeScale { get; set; } = 1f;
    }

    public partial class YieldInstruction { }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal float _seconds;
        public WaitForSeconds(float seconds) { _seconds = seconds; }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction { }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime { get; set; }
        double _until = -1;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (_until < 0) _until = EngineHost.s_real + waitTime;
                if (EngineHost.s_real + 1E-06 < _until) return true;
                _until = -1;
                return false;
            }
        }
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> s_running = new();
        internal MonoBehaviour _owner;
        internal IEnumerator _root;
        internal bool _done;
        readonly Stack<IEnumerator> _stack = new();
        object _wait;
        double _until;
        long _tick;
        int _frame;

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { _owner = owner, _root = routine };
            c._stack.Push(routine);
            s_running.Add(c);
            c.Advance();
            return c;
        }

        internal void Stop() { _done = true; s_running.Remove(this); }

        // Runs the routine up to its next wait.
        void Advance()
        {
            while (!_done)
            {
                if (_stack.Count == 0) { Stop(); return; }
                var top = _stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (_done) return;
                if (!moved) { _stack.Pop(); continue; }
                var y = top.Current;
                if (y is CustomYieldInstruction cy) { if (!cy.keepWaiting) continue; }
                else if (y is IEnumerator inner) { _stack.Push(inner); continue; }
                if (y is Coroutine co && co._done) continue;
                _wait = y;
                _frame = EngineHost.s_frame;
                _tick = EngineHost.s_tick;
                if (y is WaitForSeconds w) _until = EngineHost.s_time + w._seconds;
                return;
            }
        }

        bool Ready(int phase)
        {
            if (_owner._dead || !_owner.gameObject.activeInHierarchy) { Stop(); return false; }
            return _wait switch
            {
                WaitForEndOfFrame => phase == 1 && EngineHost.s_tick > _tick,
                Coroutine co => phase == 0 && co._done,
                WaitForSeconds => phase == 0 && EngineHost.s_time + 1E-06 >= _until,
                CustomYieldInstruction cy => phase == 0 && !cy.keepWaiting,
                _ => phase == 0 && EngineHost.s_frame > _frame,
            };
        }

        // phase 0: after Update; phase 1: at the end of the frame.
        internal static void Step(int phase)
        {
            EngineHost.s_tick++;
            foreach (var c in s_running.ToArray()) if (!c._done && c.Ready(phase)) c.Advance();
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadEnter = 271,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static partial class Input
    {
        /// <summary>
        /// Only keys given through EngineHost.PressKey and HoldKey count; no keyboard or mouse is
        /// read.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => EngineHost.s_down.Contains(key);
        public static bool GetKey(KeyCode key) => EngineHost.s_down.Contains(key) || EngineHost.s_held.Contains(key);
    }

    public static partial class Screen
    {
        /// <summary>
        /// The screen is a fixed 1920 × 1080 whatever the display, where Unity reports the real
        /// window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static partial class Cursor
    {
        /// <summary>
        /// Both only store what is set; nothing hides or locks a cursor.
        /// </summary>
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
}
