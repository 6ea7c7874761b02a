using System;
using UnityEngine;
using BepInEx.Configuration;

namespace VanillaFix
{
    // One independent fix. The mod is a list of these, each with its own on/off switch in the
    // configuration, in numbered sections in the order they are listed.
    internal abstract class Module
    {
        private ConfigEntry<bool> m_enabled;
        private bool m_wasEnabled;
        private bool m_broken;
        private float m_quietUntil;

        public abstract string Title { get; }
        protected abstract string Section { get; }
        protected abstract bool DefaultOn { get; }
        protected abstract string Description { get; }

        protected abstract void BindSettings(ConfigFile cfg);

        // Run once per frame while enabled.
        protected abstract void Run();

        // Run after physics has moved the rigidbodies for the frame, while enabled (optional).
        protected virtual void FixedRun() { }

        // Called once on the transition from enabled to disabled, so a fix can give its changes back.
        protected virtual void OnDisable() { }

        public bool Enabled { get { return m_enabled != null && m_enabled.Value && !m_broken; } }
        public string SectionName { get { return Section; } }

        public void Bind(ConfigFile cfg)
        {
            m_enabled = cfg.Bind(Section, "Enabled", DefaultOn, Description);
            BindSettings(cfg);
        }

        // Wraps Run so that one module failing doesn't kill the others: what it throws is
        // logged, at most once a minute.
        public void Tick()
        {
            if (!Enabled)
            {
                // OnDisable runs only on the on-to-off switch, never on every off frame.
                if (m_wasEnabled)
                {
                    m_wasEnabled = false;
                    SafeDisable();
                }
                return;
            }
            m_wasEnabled = true;
            try
            {
                Run();
            }
            catch (Exception e)
            {
                Report(e);
            }
        }

        public void FixedTick()
        {
            // FixedRun waits for a Tick that found the module on, so it can't run before Run has
            // set anything up.
            if (!m_wasEnabled || !Enabled) return;
            try
            {
                FixedRun();
            }
            catch (Exception e)
            {
                Report(e);
            }
        }

        private void Report(Exception e)
        {
            float now = Time.realtimeSinceStartup;
            if (now >= m_quietUntil)
            {
                Plugin.Log.LogWarning(Title + ": " + e);
                // Every exception within the next 60 seconds is dropped, including ones of another
                // kind.
                m_quietUntil = now + 60f;
            }
        }

        public void Shutdown()
        {
            // Shutdown undoes changes only if the module actually ran, so a never-enabled fix
            // isn't asked to give anything back.
            if (m_wasEnabled) SafeDisable();
        }

        private void SafeDisable()
        {
            try
            {
                OnDisable();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(Title + " (switching off): " + e.Message);
            }
        }

        protected void Broken(string what)
        {
            // Broken keeps Enabled false for the rest of the session whatever the setting says;
            // the next Tick then calls OnDisable once.
            m_broken = true;
            Plugin.Log.LogError(Title + " switched off: game members not found (" + what + "). The game has probably changed.");
        }
    }
}
