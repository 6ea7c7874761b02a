/*
 * Calls the game's resource collection to free unused assets after a long teleport, a long ship
 * trip or a key press, and keeps a minimum interval between calls. Run checks the key on every
 * call but polls the teleport flag and the ship state only every 0.25 s. A finished teleport or a
 * long ship distance becomes a pending time with a reason. When that time arrives, Unload makes
 * the call, times it and moves the ship anchor to the player. It also starts WatchHitch, which
 * records the longest of the next 30 frames and logs it.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace VanillaFix
{
    /// <summary>
    /// Unused assets are freed after long teleports and long sea voyages.
    /// 
    /// Game.CollectResources(false) is called once a teleport of at least the configured distance has ended (after
    /// an optional delay), while on a ship once the player is far enough from where the last unload happened, or
    /// by hand with a key. Unloads are never closer together than the configured interval, and the longest frame
    /// after each one is logged.
    /// </summary>
    internal sealed class UnloadAfterTravel : Module
    {
        public override string Title { get { return "Unload After Travel"; } }
        protected override string Section { get { return "01 - Unload After Travel"; } }
        protected override bool DefaultOn { get { return true; } }
        protected override string Description { get { return
            "Free unused assets after teleports and long sea voyages. The game itself never does this after a "
            + "teleport, so the textures of the place you left stay in video memory."; } }

        ConfigEntry<float> m_minTeleport, m_boatDistance, m_delay, m_minInterval;
        ConfigEntry<KeyCode> m_key;
        ConfigEntry<bool> m_showMessage, m_log;
        bool m_resolved;
        FieldInfo fTeleporting, fFrom, fTarget;
        MethodInfo mGameInstance, mCollect, mGetLocalShip, mMessage;
        Type tMessageType;
        bool m_wasTeleporting;
        /// <summary>
        /// -1 in m_pendingAt means nothing is pending; m_lastUnload starts far in the past, so the
        /// interval never holds back the first unload.
        /// </summary>
        float m_pendingAt = -1f, m_lastUnload = -9999f;
        string m_pendingReason;
        /// <summary>
        /// Where the last unload happened, or the first position seen; the ship distance is
        /// measured from here.
        /// </summary>
        Vector3 m_anchor;
        bool m_haveAnchor;
        float m_nextPoll;

        // diagnostics: the longest frame right after the call
        int m_watchFrames;
        float m_worstFrame;
        long m_callMs;
        string m_lastReason;

        protected override void BindSettings(ConfigFile cfg)
        {
            m_minTeleport = cfg.Bind(Section, "Minimum teleport distance", 1000f, new ConfigDescription("Unload only after teleports that cover at least this distance (m), measured sideways - height is ignored, so a dungeon door counts as the few tens of metres it moves you. Shorter hops leave the same area loaded: an unload there frees almost nothing and only costs the hitch. 0 = after every teleport.", new AcceptableValueRange<float>(0f, 20000f)));
            m_boatDistance = cfg.Bind(Section, "Ship voyage distance", 3000f, new ConfigDescription("While on a ship, unload when you are this far (straight line, m) from where the last unload happened. 0 = off.", new AcceptableValueRange<float>(0f, 20000f)));
            m_delay = cfg.Bind(Section, "Delay after arrival", 0f, new ConfigDescription("Seconds to wait after a teleport ends. With 0, the unload happens while the screen is still dark. Then you hardly notice the short pause of the game.", new AcceptableValueRange<float>(0f, 60f)));
            m_minInterval = cfg.Bind(Section, "Minimum interval", 30f, new ConfigDescription("Never unload more often than this many seconds, whatever the trigger.", new AcceptableValueRange<float>(0f, 3600f)));
            m_key = cfg.Bind(Section, "Unload key", KeyCode.None, "Optional key to unload by hand (the console command cr does the same).");
            m_showMessage = cfg.Bind(Section, "Show message", false, "Show a short message on screen when assets are freed.");
            m_log = cfg.Bind(Section, "Log", true, "Log each unload with the length of the hitch it caused.");
        }

        bool Resolve()
        {
            if (m_resolved) return true;
            Type player = R.Type("Player"), game = R.Type("Game");
            if (player == null || game == null) return false; // assembly not loaded yet
            fTeleporting = R.Field(player, "m_teleporting");
            fFrom = R.Field(player, "m_teleportFromPos");
            fTarget = R.Field(player, "m_teleportTargetPos");
            // Looks up the getter of the static instance property by its method name, get_
            // followed by the property name.
            mGameInstance = game.GetMethod("get_instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            mCollect = R.Method(game, "CollectResources", typeof(bool));
            mGetLocalShip = R.Method(R.Type("Ship"), "GetLocalShip");
            // Character.Message, for the optional on-screen note.
            Type character = R.Type("Character");
            if (character != null)
                foreach (MethodInfo m in character.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    if (m.Name == "Message" && m.GetParameters().Length == 5) { mMessage = m; tMessageType = m.GetParameters()[0].ParameterType; }
            // Message is not among the required members, so without it the module still works and
            // only the on-screen note is lost.
            string missing = R.Missing(fTeleporting, "Player.m_teleporting", fFrom, "Player.m_teleportFromPos", fTarget, "Player.m_teleportTargetPos",
                mGameInstance, "Game.instance", mCollect, "Game.CollectResources", mGetLocalShip, "Ship.GetLocalShip");
            if (missing != null) { Broken(missing); return false; }
            m_resolved = true;
            return true;
        }

        protected override void Run()
        {
            // WatchHitch runs before the early return below, so frames are counted between polls
            // as well.
            if (m_watchFrames > 0) WatchHitch();
            bool keyDown = m_key.Value != KeyCode.None && UnityEngine.Input.GetKeyDown(m_key.Value);
            float now = Time.realtimeSinceStartup;
            // Between polls, with no key press and nothing pending, Run returns before any
            // reflection work.
            if (!keyDown && now < m_nextPoll && m_pendingAt < 0f) return;
            if (!Resolve()) return;
            Component player = R.LocalPlayer();
            // Without a player, the teleport flag and the anchor are reset, so a new session
            // starts from its own position.
            if (player == null) { m_wasTeleporting = false; m_haveAnchor = false; return; }
            // A key press unloads at once, bypassing the minimum interval and any pending unload.
            if (keyDown) { Unload("key", player); return; }

            if (now >= m_nextPoll)
            {
                m_nextPoll = now + 0.25f;
                bool teleporting = (bool)fTeleporting.GetValue(player);
                // A teleport ended: measure how far it carried the player.
                if (m_wasTeleporting && !teleporting)
                {
                    Vector3 from = (Vector3)fFrom.GetValue(player), target = (Vector3)fTarget.GetValue(player);
                    float dist = R.Flat(from, target);
                    // With the default delay of 0, the unload becomes due in the same poll that
                    // saw the teleport end.
                    if (dist >= m_minTeleport.Value) { m_pendingAt = now + m_delay.Value; m_pendingReason = "teleport of " + dist.ToString("0", CultureInfo.InvariantCulture) + " m"; }
                }
                m_wasTeleporting = teleporting;
                // A new teleport also cancels a delayed unload still waiting from an earlier one.
                if (teleporting) { m_pendingAt = -1f; return; } // never unload during a teleport
                Vector3 pos = player.transform.position;
                // The first position seen becomes the anchor, so a voyage is counted from where
                // the player stood then.
                if (!m_haveAnchor) { m_anchor = pos; m_haveAnchor = true; }
                // A sea voyage: on a ship and far from where the last unload happened.
                if (m_pendingAt < 0f && m_boatDistance.Value > 0f && mGetLocalShip.Invoke(null, null) != null)
                {
                    // Checked only while nothing is pending and a local ship exists. With the
                    // default of 3000 m, reaching 3000 m from the anchor triggers an unload, which
                    // moves the anchor, so the next one needs another 3000 m.
                    float far = R.Flat(pos, m_anchor);
                    if (far >= m_boatDistance.Value) { m_pendingAt = now; m_pendingReason = "ship voyage of " + far.ToString("0", CultureInfo.InvariantCulture) + " m"; }
                }
            }
            if (m_pendingAt >= 0f && now >= m_pendingAt)
            {
                // Too soon after the last unload: the pending time moves to when the interval
                // ends, and the reason is kept. For example, a last unload at 100 s with a 30 s
                // interval gives 130 s.
                if (now - m_lastUnload < m_minInterval.Value) { m_pendingAt = m_lastUnload + m_minInterval.Value; return; }
                m_pendingAt = -1f;
                Unload(m_pendingReason, player);
            }
        }

        void Unload(string reason, Component player)
        {
            object game = mGameInstance.Invoke(null, null);
            // Without a game instance nothing happens, and because m_pendingAt was already
            // cleared, that triggered unload is dropped.
            if (game == null) return;
            Stopwatch w = Stopwatch.StartNew();
            mCollect.Invoke(game, new object[] { false });
            // Only the call itself is timed; the frames after it are measured by WatchHitch.
            m_callMs = w.ElapsedMilliseconds;
            m_lastUnload = Time.realtimeSinceStartup;
            // Every unload, whatever its trigger, resets the ship anchor.
            m_anchor = player.transform.position;
            m_haveAnchor = true;
            m_lastReason = reason;
            m_watchFrames = 30; // longest frame of the next 30 updates
            m_worstFrame = 0f;
            // The invoke is wrapped so that a failing call only loses the note; the arguments
            // follow the five-parameter Message shape found in Resolve.
            if (m_showMessage.Value && mMessage != null)
                try { mMessage.Invoke(player, new object[] { Enum.ToObject(tMessageType, 1), "Freed unused assets", 0, null, false }); } catch (Exception) { }
        }

        void WatchHitch()
        {
            // unscaledDeltaTime ignores the time scale, so the value is the real length of the
            // frame in milliseconds.
            float frame = Time.unscaledDeltaTime * 1000f;
            if (frame > m_worstFrame) m_worstFrame = frame;
            // The log is written on the update where the countdown reaches zero; with logging off,
            // the count still runs down and then stops.
            if (--m_watchFrames == 0 && m_log.Value)
                Plugin.Log.LogInfo("Unload After Travel: freed unused assets (" + m_lastReason + "), call " + m_callMs + " ms, longest frame after it " + m_worstFrame.ToString("0", CultureInfo.InvariantCulture) + " ms.");
        }
    }
}
