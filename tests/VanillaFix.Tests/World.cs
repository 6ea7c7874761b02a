using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VanillaFix.Tests
{
    // Starts the plug-in the way BepInEx does, in a new config folder, with the game's types loaded;
    // Dispose stops it and clears the scene, the log and the game's statics.
    internal sealed class World : IDisposable
    {
        public readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "vanillafix-" + Guid.NewGuid().ToString("N"));
        public string CfgPath { get { return Path.Combine(ConfigDir, "zentaren.vanillafix.cfg"); } }

        // cfg, when given, is the .cfg's text before the start (for example a section switching a
        // module on); extra plug-in assemblies load beside this one.
        public World(string cfg = null, params Assembly[] extra)
        {
            Directory.CreateDirectory(ConfigDir);
            if (cfg != null) File.WriteAllText(CfgPath, cfg);
            Chainloader.Start(ConfigDir, new[] { typeof(Plugin).Assembly, typeof(Player).Assembly }.Concat(extra).ToArray());
        }

        public void Frames(int count, float dt = 1f / 60f) { Host.RunFrames(count, dt); }

        public string[] Log { get { lock (Logger.Lines) return Logger.Lines.ToArray(); } }
        public bool Logged(string part) { return Log.Any(l => l.Contains(part)); }
        public int Count(string part) { return Log.Count(l => l.Contains(part)); }

        // Sets a key of a section in the .cfg as a person would edit it, giving the file a later stamp.
        public void Set(string section, string key, string value)
        {
            string text = File.ReadAllText(CfgPath);
            int at = text.IndexOf("[" + section + "]");
            Assert.True(at >= 0, section);
            int line = text.IndexOf("\n" + key + " = ", at) + 1;
            int end = text.IndexOf('\n', line);
            File.WriteAllText(CfgPath, text.Substring(0, line) + key + " = " + value + text.Substring(end));
            File.SetLastWriteTimeUtc(CfgPath, DateTime.UtcNow.AddSeconds(10));
        }

        public void Dispose()
        {
            Chainloader.Stop();
            Host.Reset();
            lock (Logger.Lines) Logger.Lines.Clear();
            foreach (Type t in typeof(Player).Assembly.GetTypes())
                foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.IsLiteral || t.IsGenericTypeDefinition) continue;
                    object v = f.GetValue(null);
                    if (v is IList && !(v is Array)) ((IList)v).Clear();
                    else if (v is IDictionary) ((IDictionary)v).Clear();
                    else if ((v is UnityEngine.Object || v is string || (v != null && v.GetType().Assembly == t.Assembly && !v.GetType().IsValueType)) && !f.IsInitOnly) f.SetValue(null, null);
                }
            try { Directory.Delete(ConfigDir, true); } catch (IOException) { }
        }
    }
}
