/*
 * Run polls the local player every quarter second. When m_teleporting turns from true to false and
 * the flat teleport distance reaches the minimum, it schedules an unload after the configured
 * delay. While the player is on a ship, straying far enough from an anchor schedules one at once.
 * The anchor is the last unload point, or where the player was first seen. A pending unload waits
 * out the minimum interval since the last one, and then Unload calls CollectResources and times
 * it. WatchHitch records the longest of the next 30 frames for the log.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using BepInEx.Configuration;
using UnityEngine;

namespace VanillaFix
{
    // Calls the game's own CollectResources after a teleport that ends, after a
    // long ship voyage, or on a key, so that assets of the place left behind are
    // freed. A minimum interval keeps it from running too often.
    internal sealed class UnloadAfterTravel : Module
    {
        ConfigEntry<float> m_minTeleport, m_boatDistance, m_delay, m_minInterval;
        ConfigEntry<KeyCode> m_key;
        ConfigEntry<bool> m_showMessage, m_log;

        bool m_resolved;
        FieldInfo fTeleporting, fFrom, fTarget;
        MethodInfo mGameInstance, mCollect, mGetLocalShip, mMessage;
        Type tMessageType;

        bool m_wasTeleporting;
        string m_pendingReason;
        /// <summary>
        /// Negative means nothing is pending; a non-negative value is the real time at which to
        /// unload.
        /// </summary>
        float m_pendingAt = -1f;
        /// <summary>
        /// Far enough in the past that the first unload is never held back, since the interval
        /// setting tops out at 3600 s.
        /// </summary>
        float m_lastUnload = -9999f;
        Vector3 m_anchor;
        bool m_haveAnchor;
        float m_nextPoll;
        /// <summary>
        /// Frames still to measure after the last unload; zero means no watch is running.
        /// </summary>
        int m_watchFrames;
        float m_worstFrame;
        long m_callMs;
        string m_lastReason;

        public override string Title  { get { return "Unload After Travel"; } }
        protected override string Section { get { return "01 - Unload After Travel"; } }
        protected override bool DefaultOn { get { return true; } }
        protected override string Description
        {
            get
            {
                return "Free unused assets after teleports and long sea voyages. The game itself never does this after a teleport, so the textures of the place you left stay in video memory.";
            }
        }

        protected override void BindSettings(ConfigFile cfg)
        {
            m_minTeleport = cfg.Bind(Section, "Minimum teleport distance", 0f,
                new ConfigDescription("Unload only after teleports that cover at least this straight-line distance (m). 0 = after every teleport. Raise it if short portal hops inside your base unload too often.", new AcceptableValueRange<float>(0f, 20000f)));
            m_boatDistance = cfg.Bind(Section, "Ship voyage distance", 3000f,
                new ConfigDescription("While on a ship, unload when you are this far (straight line, m) from where the last unload happened. 0 = off.", new AcceptableValueRange<float>(0f, 20000f)));
            m_delay = cfg.Bind(Section, "Delay after arrival", 5f,
                new ConfigDescription("Seconds to wait after a teleport ends, so the objects of the place you left are gone first.", new AcceptableValueRange<float>(0f, 60f)));
            m_minInterval = cfg.Bind(Section, "Minimum interval", 30f,
                new ConfigDescription("Never unload more often than this many seconds, whatever the trigger.", new AcceptableValueRange<float>(0f, 3600f)));
            m_key = cfg.Bind(Section, "Unload key", KeyCode.None, "Optional key to unload by hand (the console command cr does the same).");
            m_showMessage = cfg.Bind(Section, "Show message", false, "Show a short message on screen when assets are freed.");
            m_log = cfg.Bind(Section, "Log", true, "Log each unload with the length of the hitch it caused.");
        }

        bool Resolve()
        {
            if (m_resolved) return true;
            Type player = ReflectionHelper.Type("Player"), gameType = ReflectionHelper.Type("Game");
            if (player == null || gameType == null) return false;
            fTeleporting = ReflectionHelper.Field(player, "m_teleporting");
            fFrom = ReflectionHelper.Field(player, "m_teleportFromPos");
            fTarget = ReflectionHelper.Field(player, "m_teleportTargetPos");
            // The static property is looked up through its getter method.
            mGameInstance = gameType.GetMethod("get_instance", ReflectionHelper.Stat);
            mCollect = ReflectionHelper.Method(gameType, "CollectResources", typeof(bool));
            // If the Ship type is missing, Method returns null and the ship lookup is reported as
            // missing.
            mGetLocalShip = ReflectionHelper.Method(ReflectionHelper.Type("Ship"), "GetLocalShip");
            Type character = ReflectionHelper.Type("Character");
            // Message is optional and is not checked by Missing. The last five-parameter overload
            // found is used, and its first parameter type is kept for building the enum argument.
            if (character != null)
                foreach (MethodInfo m in character.GetMethods(ReflectionHelper.Inst))
                    if (m.Name == "Message" && m.GetParameters().Length == 5) { mMessage = m; tMessageType = m.GetParameters()[0].ParameterType; }
            string miss = ReflectionHelper.Missing(fTeleporting, "Player.m_teleporting", fFrom, "Player.m_teleportFromPos", fTarget, "Player.m_teleportTargetPos",
                mGameInstance, "Game.instance", mCollect, "Game.CollectResources", mGetLocalShip, "Ship.GetLocalShip");
            if (miss != null) { Broken(miss); return false; }
            m_resolved = true;
            return true;
        }

        protected override void Run()
        {
            // Runs every frame before any early return, so the frame watch goes on even without a
            // player.
            if (m_watchFrames > 0) WatchHitch();
            bool key = m_key.Value != KeyCode.None && Input.GetKeyDown(m_key.Value);
            float now = Time.realtimeSinceStartup;
            // Between polls, reflection work is skipped unless a key was pressed or an unload is
            // pending, so a pending unload is checked on every frame.
            if (!key && now < m_nextPoll && m_pendingAt < 0f) return;
            if (!Resolve()) return;
            Component player = ReflectionHelper.LocalPlayer();
            // Losing the player resets the teleport edge and the anchor, so the anchor is set
            // again where the player next appears.
            if (player == null) { m_wasTeleporting = false; m_haveAnchor = false; return; }
            // A key press unloads at once, ignoring the interval, and leaves any pending unload in
            // place.
            if (key) { Unload("key", player); return; }
            if (now >= m_nextPoll)
            {
                m_nextPoll = now + 0.25f;
                bool teleporting = (bool)fTeleporting.GetValue(player);
                if (m_wasTeleporting && !teleporting)
                {
                    Vector3 from = (Vector3)fFrom.GetValue(player), to = (Vector3)fTarget.GetValue(player);
                    // Positions (0,0,0) and (300,40,400) give 500 m. With the default minimum of
                    // 0, every teleport qualifies.
                    float d = ReflectionHelper.Flat(from, to);
                    if (d >= m_minTeleport.Value)
                    {
                        m_pendingAt = now + m_delay.Value;
                        m_pendingReason = "teleport of " + d.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " m";
                    }
                }
                m_wasTeleporting = teleporting;
                // A teleport in progress cancels any pending unload; the next end of a teleport
                // schedules a new one.
                if (teleporting) { m_pendingAt = -1f; return; }
                Vector3 pos = player.transform.position;
                if (!m_haveAnchor) { m_anchor = pos; m_haveAnchor = true; }
                // The voyage is measured only when nothing is pending. Because Unload moves the
                // anchor, each 3000 m (the default) leg starts from the last unload.
                if (m_pendingAt < 0f && m_boatDistance.Value > 0f && mGetLocalShip.Invoke(null, null) != null)
                {
                    float moved = ReflectionHelper.Flat(pos, m_anchor);
                    if (moved >= m_boatDistance.Value)
                    {
                        // Scheduling for now lets the check below fire in this same call if the
                        // interval allows.
                        m_pendingAt = now;
                        m_pendingReason = "ship voyage of " + moved.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " m";
                    }
                }
            }
            if (m_pendingAt >= 0f && now >= m_pendingAt)
            {
                // If the last unload was at 100 s with a 30 s interval, an unload due at 110 s is
                // moved to 130 s and keeps its reason.
                if (now - m_lastUnload < m_minInterval.Value) { m_pendingAt = m_lastUnload + m_minInterval.Value; return; }
                m_pendingAt = -1f;
                Unload(m_pendingReason, player);
            }
        }

        void Unload(string reason, Component player)
        {
            object game = mGameInstance.Invoke(null, null);
            // The pending state is already cleared at this point, so a missing game instance drops
            // this trigger.
            if (game == null) return;
            Stopwatch sw = Stopwatch.StartNew();
            mCollect.Invoke(game, new object[] { false });
            // Only the call itself is timed here; the frames that follow are measured by
            // WatchHitch.
            m_callMs = sw.ElapsedMilliseconds;
            m_lastUnload = Time.realtimeSinceStartup;
            m_anchor = player.transform.position;
            m_haveAnchor = true;
            m_lastReason = reason;
            m_watchFrames = 30;
            m_worstFrame = 0f;
            if (m_showMessage.Value && mMessage != null)
                try { mMessage.Invoke(player, new object[] { Enum.ToObject(tMessageType, 1), "Freed unused assets", 0, null, false }); } catch (Exception) { }
        }

        void WatchHitch()
        {
            // Unscaled time keeps the measured frame length independent of the time scale.
            float f = Time.unscaledDeltaTime * 1000f;
            if (f > m_worstFrame) m_worstFrame = f;
            m_watchFrames--;
            // The log line is written once, on the thirtieth frame after the unload.
            if (m_watchFrames == 0 && m_log.Value)
                Plugin.Log.LogInfo("Unload After Travel: freed unused assets (" + m_lastReason + "), call " + m_callMs + " ms, longest frame after it "
                    + m_worstFrame.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " ms.");
        }
    }
}
