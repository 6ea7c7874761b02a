/*
 * Base class for the plugin's switchable modules. Bind creates the section's "Enabled" entry and
 * then the subclass's own settings. Load runs OnLoad once if the module is on. After that, Tick,
 * FixedTick and LateTick call Run, FixedRun and LateRun every frame. Tick is the only place that
 * notices the module switching off, and it calls OnDisable once on that change. Exceptions from
 * any hook are caught, so one module can't stop the others, and they are logged at most once a
 * minute.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace VanillaFix
{
    internal abstract class Module
    {
        private ConfigEntry<bool> m_enabled;
        private bool m_wasEnabled;
        /// <summary>
        /// Once Broken sets this, Enabled stays false whatever the config says, and the next Tick
        /// calls OnDisable once.
        /// </summary>
        private bool m_broken;
        /// <summary>
        /// Real time before which further exceptions are dropped instead of logged.
        /// </summary>
        private float m_quietUntil;

        public abstract string Title { get; }
        protected abstract string Section { get; }
        protected abstract bool DefaultOn { get; }
        protected abstract string Description { get; }

        protected abstract void BindSettings(ConfigFile cfg);
        protected abstract void Run();

        public bool Enabled
        {
            get { return m_enabled != null && m_enabled.Value && !m_broken; }
        }

        public string SectionName
        {
            get { return Section; }
        }

        public void Bind(ConfigFile cfg)
        {
            m_enabled = cfg.Bind(Section, "Enabled", DefaultOn, Description);
            BindSettings(cfg);
        }

        protected virtual void OnLoad() { }

        public void Load()
        {
            if (!Enabled) { return; }
            try { OnLoad(); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(Title + " (start): " + e.Message);
            }
        }

        protected virtual void FixedRun() { }
        protected virtual void LateRun() { }
        protected virtual void OnDisable() { }

        public void Tick()
        {
            if (!Enabled)
            {
                // m_wasEnabled turns this into an on-to-off edge, so OnDisable runs once per
                // switch-off and not every frame.
                if (m_wasEnabled)
                {
                    m_wasEnabled = false;
                    SafeDisable();
                }
                return;
            }
            m_wasEnabled = true;
            try { Run(); }
            catch (Exception e) { Report(e); }
        }

        public void FixedTick()
        {
            // The fixed and late hooks wait until a Tick has seen the module on, so OnDisable
            // always follows any work they did.
            if (!m_wasEnabled || !Enabled) { return; }
            try { FixedRun(); }
            catch (Exception e) { Report(e); }
        }

        public void LateTick()
        {
            if (!m_wasEnabled || !Enabled) { return; }
            try { LateRun(); }
            catch (Exception e) { Report(e); }
        }

        private void Report(Exception e)
        {
            float t = Time.realtimeSinceStartup;
            // Example: an exception at 10 s is logged and quiets the next ones until 70 s, so one
            // at 30 s is dropped.
            if (t >= m_quietUntil)
            {
                Plugin.Log.LogWarning(Title + ": " + e);
                m_quietUntil = t + 60f;
            }
        }

        public void Shutdown()
        {
            // A module that never ran gets no OnDisable call at shutdown.
            if (m_wasEnabled) { SafeDisable(); }
        }

        private void SafeDisable()
        {
            try { OnDisable(); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(Title + " (switching off): " + e.Message);
            }
        }

        protected void Broken(string what)
        {
            m_broken = true;
            Plugin.Log.LogError(Title + " switched off: game members not found (" + what + "). The game has probably changed.");
        }
    }
}
