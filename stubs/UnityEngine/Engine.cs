// Stand-in for the Unity engine: time, keyboard input, logging, and the player loop that runs one
// frame. Host is the stand-in's own door for the program that plays the engine's part: it runs a
// frame with a given delta, presses keys and clears the scene.
using System;
using System.Collections.Generic;
using UnityEngine.LowLevel;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode k) { return s_held.Contains(k); }
        public static bool GetKeyDown(KeyCode k) { return s_down.Contains(k); }
    }

    public static class Debug
    {
        public static void LogException(Exception e) { Console.WriteLine(e); }
    }

    public static class Host
    {
        // Advances Time and the playing sounds by the delta and walks the player loop once; the key
        // presses since the last frame count as "down" for this frame only.
        public static void RunFrame(float deltaTime)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Time.deltaTime = Math.Min(deltaTime, Time.maximumDeltaTime) * Time.timeScale;
            Time.time += Time.deltaTime;
            foreach (AudioSource s in Object.FindObjectsOfType<AudioSource>()) s.Advance(deltaTime);
            Walk(LowLevel.PlayerLoop.GetCurrentPlayerLoop());
            Input.s_down.Clear();
        }

        public static void RunFrames(int count, float deltaTime)
        {
            for (int i = 0; i < count; i++) RunFrame(deltaTime);
        }

        static void Walk(PlayerLoopSystem s)
        {
            if (s.updateDelegate != null) s.updateDelegate();
            if (s.subSystemList != null) foreach (PlayerLoopSystem sub in s.subSystemList) Walk(sub);
        }

        public static void Press(KeyCode k) { Input.s_held.Add(k); Input.s_down.Add(k); }
        public static void Release(KeyCode k) { Input.s_held.Remove(k); }

        // Destroys every game object and sets time, keys and the player loop back to the start.
        public static void Reset()
        {
            foreach (GameObject go in GameObject.All()) if (go.transform.parent == null) Object.Destroy(go);
            Input.s_held.Clear();
            Input.s_down.Clear();
            Time.time = Time.deltaTime = Time.unscaledTime = Time.unscaledDeltaTime = Time.realtimeSinceStartup = 0f;
            Time.frameCount = 0;
            Time.timeScale = 1f;
            AudioSettings.s_config = AudioSettings.s_default;
            Shader.s_globalFloats.Clear();
            LowLevel.PlayerLoop.SetPlayerLoop(LowLevel.PlayerLoop.GetDefaultPlayerLoop());
        }

        // Runs a message on every enabled behaviour of every active game object, in creation order.
        internal static void Broadcast(string message)
        {
            foreach (GameObject go in GameObject.All())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.m_components.ToArray())
                {
                    var mb = c as MonoBehaviour;
                    if (mb == null || !mb || !mb.enabled || !go.activeInHierarchy) continue;
                    // Start is sent only just before a behaviour's first Update, so on its first
                    // frame its FixedUpdate runs before Start; Unity calls Start before the first
                    // FixedUpdate as well.
                    if (message == "Update" && !mb.m_started)
                    {
                        mb.m_started = true;
                        mb.Send("Start");
                    }
                    mb.Send(message);
                }
            }
        }

        // The animators' IK pass: OnAnimatorIK on the behaviours beside each enabled animator.
        internal static void AnimatorIK()
        {
            foreach (Animator a in Object.FindObjectsOfType<Animator>())
            {
                if (!a.enabled) continue;
                // OnAnimatorIK is sent once with layer 0, whatever layerCount is and with no check
                // of the IK pass setting; Unity calls it for each layer whose IK pass is on.
                foreach (MonoBehaviour mb in a.GetComponents<MonoBehaviour>())
                    if (mb.enabled) mb.Send("OnAnimatorIK", 0);
            }
        }
    }
}

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
    }

    public static class PlayerLoop
    {
        static PlayerLoopSystem s_current = GetDefaultPlayerLoop();

        static PlayerLoopSystem Step(Type t, PlayerLoopSystem.UpdateFunction run)
        {
            return new PlayerLoopSystem { type = t, updateDelegate = run };
        }

        static PlayerLoopSystem Phase(Type t, params PlayerLoopSystem[] steps)
        {
            return new PlayerLoopSystem { type = t, subSystemList = steps };
        }

        /// <summary>
        /// Only four phases are built, and FixedUpdate runs exactly once per frame; Unity has more
        /// phases and runs FixedUpdate zero or more times per frame in fixedDeltaTime steps.
        /// </summary>
        public static PlayerLoopSystem GetDefaultPlayerLoop()
        {
            return new PlayerLoopSystem
            {
                subSystemList = new[]
                {
                    Phase(typeof(UnityEngine.PlayerLoop.FixedUpdate),
                        Step(typeof(UnityEngine.PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate), () => Host.Broadcast("FixedUpdate"))),
                    Phase(typeof(UnityEngine.PlayerLoop.Update),
                        Step(typeof(UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate), () => Host.Broadcast("Update"))),
                    Phase(typeof(UnityEngine.PlayerLoop.PreLateUpdate),
                        Step(typeof(UnityEngine.PlayerLoop.PreLateUpdate.DirectorUpdateAnimationBegin), Host.AnimatorIK),
                        Step(typeof(UnityEngine.PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate), () => Host.Broadcast("LateUpdate"))),
                    Phase(typeof(UnityEngine.PlayerLoop.PostLateUpdate)),
                }
            };
        }

        public static PlayerLoopSystem GetCurrentPlayerLoop() { return s_current; }
        public static void SetPlayerLoop(PlayerLoopSystem loop) { s_current = loop; }
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct FixedUpdate { public struct ScriptRunBehaviourFixedUpdate { } }
    public struct Update { public struct ScriptRunBehaviourUpdate { } }
    public struct PreLateUpdate
    {
        public struct DirectorUpdateAnimationBegin { }
        public struct ScriptRunBehaviourLateUpdate { }
    }
    public struct PostLateUpdate { }
}
