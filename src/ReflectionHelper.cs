/*
 * Looks up game types, fields and methods by name through reflection and returns null instead of
 * throwing when a link is missing, so callers can chain lookups and report every gap at once with
 * Missing. Types found in any loaded assembly are cached by exact name. It also holds small
 * helpers for horizontal distance, prefab names and the local player.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace VanillaFix
{
    // Finds the game's types and members by name, so that a member missing
    // after a game update can be reported instead of breaking the build.
    static class ReflectionHelper
    {
        public const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        public const BindingFlags Stat = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Only types that were found are stored, so a name that is not found is searched for again
        /// on every call.
        /// </summary>
        static readonly Dictionary<string, Type> s_types = new Dictionary<string, Type>(StringComparer.Ordinal);

        public static Type Type(string name)
        {
            Type t;
            if (s_types.TryGetValue(name, out t) && t != null) return t;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                // An assembly that throws during the lookup is skipped rather than ending the
                // search.
                try { t = a.GetType(name, false); } catch (Exception) { t = null; }
                if (t != null) { s_types[name] = t; return t; }
            }
            return null;
        }

        public static FieldInfo Field(Type t, string name)
        {
            return t == null ? null : t.GetField(name, Inst | Stat);
        }

        public static MethodInfo Method(Type t, string name, params Type[] args)
        {
            // A call with no argument types passes an empty array, which matches only the
            // parameterless overload.
            return t == null ? null : t.GetMethod(name, Inst | Stat, null, args, null);
        }

        public static object Instance(Type t)
        {
            if (t == null) return null;
            PropertyInfo p = t.GetProperty("instance", Stat);
            // An exception from the property getter, or a null result, falls through to the static
            // fields.
            if (p != null) { try { object o = p.GetValue(null, null); if (o != null) return o; } catch (Exception) { } }
            FieldInfo f = t.GetField("s_instance", Stat) ?? t.GetField("m_instance", Stat);
            return f == null ? null : f.GetValue(null);
        }

        public static string Missing(params object[] pairs)
        {
            List<string> names = new List<string>();
            // Arguments are read as (value, name) pairs, and an odd trailing element is ignored;
            // Missing(null, "A", x, "B") gives "A".
            for (int i = 0; i + 1 < pairs.Length; i += 2) if (pairs[i] == null) names.Add(pairs[i + 1] as string);
            return names.Count == 0 ? null : string.Join(", ", names.ToArray());
        }

        public static float Flat(Vector3 a, Vector3 b)
        {
            // Height is ignored: (0,0,0) to (3,50,4) gives 5.
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        // The name a prefab was instantiated from, without the "(Clone)".
        public static string PrefabName(GameObject go)
        {
            if (go == null) return "";
            string n = go.name;
            // The cut is at the first parenthesis, so "Tree (2)(Clone)" becomes "Tree". A name
            // that begins with "(" is kept whole.
            int p = n.IndexOf('(');
            if (p > 0) n = n.Substring(0, p);
            return n.Trim();
        }

        public static Component LocalPlayer()
        {
            Type t = Type("Player");
            FieldInfo f = t == null ? null : t.GetField("m_localPlayer", Stat);
            return f == null ? null : f.GetValue(null) as Component;
        }
    }
}
