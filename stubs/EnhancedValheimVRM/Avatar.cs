// Stand-in for the avatar plug-in: the plug-in itself, the outfit controller with its outfit file,
// and the animators that list the equipment of each avatar.
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace EnhancedValheimVRM
{
    [BepInPlugin("com.rawrtastic.plugins.enhancedvalheimvrm", "Avatar", "1.0.0")]
    public class VrmPlugin : BaseUnityPlugin { }

    public class OutfitDefinition
    {
        public string Name;
        public bool Default;
    }

    // The outfit file of an avatar.
    public class OutfitConfig
    {
        public List<OutfitDefinition> Outfits = new List<OutfitDefinition>();

        public OutfitDefinition Default { get { return Outfits.Find(o => o.Default); } }
    }

    public class OutfitController : MonoBehaviour
    {
        public OutfitConfig _config = new OutfitConfig();

        public string CurrentName { get; private set; }

        public List<string> Names { get { return _config.Outfits.ConvertAll(o => o.Name); } }

        // Puts on the outfit of that name from the outfit file; false if the file has none.
        public bool Apply(string name)
        {
            OutfitDefinition o = _config.Outfits.Find(d => d.Name == name);
            if (o == null) return false;
            CurrentName = o.Name;
            return true;
        }
    }

    public class VrmAnimator : MonoBehaviour
    {
        // Every live animator.
        public static List<VrmAnimator> Instances { get; } = new List<VrmAnimator>();

        public VisEquipment _visEquipment;
        public Player _player;

        void Awake() { Instances.Add(this); }
        void OnDestroy() { Instances.Remove(this); }
    }
}
