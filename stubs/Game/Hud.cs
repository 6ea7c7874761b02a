// Stand-in for the game: the inventory screen, its grids, tooltips, recipes and items, skills and
// attack costs, the message HUD, the minimap label, input buttons and localization.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui m_instance;
    public RectTransform m_player;
    public RectTransform m_container;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public RecipeDataPair m_selectedRecipe;
    public TMP_Text m_recipeName;
    public TMP_Text m_recipeDecription;
    public int m_multiCraftAmount = 1;
    public bool m_touchMultiCrafting;

    // The inventory screen is open while its behaviour is enabled on an active object.
    public static bool IsVisible() { return m_instance != null && m_instance.isActiveAndEnabled; }

    // A recipe, with the item to upgrade when it is an upgrade.
    public partial struct RecipeDataPair
    {
        public Recipe Recipe { get; set; }
        public ItemDrop.ItemData ItemData { get; set; }
    }
}

public partial class InventoryGrid : MonoBehaviour
{
    public Inventory m_inventory;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    public int m_height;
    public float m_elementSpace = 70f;
    public Component m_scrollbar;
    // How far the grid is scrolled down; ResetView scrolls back to the top.
    public float m_scroll;

    public void ResetView() { m_scroll = 0f; }
}

public partial class InventoryElement
{
    public UITooltip m_tooltip;
}

// Slots row by row, m_width to a row.
public partial class Inventory
{
    public int m_width = 8;
    public ItemDrop.ItemData[] m_slots = new ItemDrop.ItemData[0];

    public int GetWidth() { return m_width; }
    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        int i = y * m_width + x;
        return x >= 0 && x < m_width && i >= 0 && i < m_slots.Length ? m_slots[i] : null;
    }
}

public partial class UITooltip : MonoBehaviour
{
    // The tooltip hovered now and the tooltip object shown for it.
    public static UITooltip m_current;
    public static GameObject m_tooltip;
}

public partial class Recipe : ScriptableObject
{
    public int m_amount = 1;
    public ItemDrop m_item;
}

public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public partial class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_quality = 1;
        public int m_worldLevel;

        // The shared damages; this stand-in has no growth by quality or world level.
        public HitData.DamageTypes GetDamage(int quality, float worldLevel) { return m_shared.m_damages; }
        public float GetBaseBlockPower(int quality) { return m_shared.m_blockPower + Math.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel; }
        // Block armour with the local player's blocking skill, up to half again at level 100.
        public float GetBlockPowerTooltip(int quality)
        {
            return GetBaseBlockPower(quality) * (1f + 0.5f * Mathf.Clamp01(Skills.LocalLevel(Skills.SkillType.Blocking) / 100f));
        }
        public float GetDrawStaminaDrain() { return m_shared.m_attack.m_drawStaminaDrain * Attack.Kept(Player.m_localPlayer, this); }

        public partial class SharedData
        {
            public string m_name = "";
            public Skills.SkillType m_skillType;
            public Attack m_attack = new Attack();
            public HitData.DamageTypes m_damages;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
        }
    }
}

public partial class HitData
{
    public partial struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit, m_nonPlayer;

        // One line a damage that is not zero, with the range the local player's skill gives.
        public string GetTooltipString(Skills.SkillType skill)
        {
            float point = Mathf.Lerp(0.4f, 1f, Skills.LocalLevel(skill) / 100f);
            float lo = Mathf.Clamp01(point - 0.15f), hi = Mathf.Clamp01(point + 0.15f);
            string[] names = { "$inventory_damage", "$inventory_blunt", "$inventory_slash", "$inventory_pierce", "$inventory_fire",
                "$inventory_frost", "$inventory_lightning", "$inventory_poison", "$inventory_spirit", "NonPlayer" };
            float[] values = { m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit, m_nonPlayer };
            var sb = new StringBuilder();
            for (int i = 0; i < values.Length; i++)
                if (values[i] != 0f)
                    sb.Append("\n" + names[i] + ": <color=orange>" + Mathf.RoundToInt(values[i]) + "</color> <color=yellow>(" +
                        Mathf.RoundToInt(values[i] * lo) + "-" + Mathf.RoundToInt(values[i] * hi) + ") </color>");
            return sb.ToString();
        }
    }
}

// An attack's costs; the wielder's skill in the weapon takes up to a third off.
public partial class Attack
{
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public float m_attackStamina;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackHealthPercentage;
    public float m_drawStaminaDrain;

    public Attack Clone() { return (Attack)MemberwiseClone(); }
    public float GetAttackStamina() { return m_attackStamina * Kept(m_character, m_weapon); }
    public float GetAttackEitr(Character character, ItemDrop.ItemData weapon) { return m_attackEitr * Kept(character, weapon); }
    public float GetAttackHealth()
    {
        return (m_attackHealth + m_character.GetHealth() * m_attackHealthPercentage / 100f) * Kept(m_character, m_weapon);
    }

    internal static float Kept(Character character, ItemDrop.ItemData weapon)
    {
        var p = character as Player;
        float level = p != null && p.m_skills != null && weapon != null ? p.m_skills.GetSkillLevel(weapon.m_shared.m_skillType) : 0f;
        return 1f - 0.33f * Mathf.Clamp01(level / 100f);
    }
}

public partial class Character
{
    public float m_health = 100f;
    public float GetHealth() { return m_health; }
}

public partial class Player
{
    public Skills m_skills;
}

public partial class Skills : MonoBehaviour
{
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public float GetSkillLevel(SkillType type) { Skill s; return m_skillData.TryGetValue(type, out s) ? s.m_level : 0f; }

    internal static float LocalLevel(SkillType type)
    {
        Player p = Player.m_localPlayer;
        return p != null && p.m_skills != null ? p.m_skills.GetSkillLevel(type) : 0f;
    }

    public enum SkillType { None = 0, Swords = 1, Blocking = 6 }

    public partial class Skill
    {
        public float m_level;
    }
}

public partial class Game : MonoBehaviour
{
    public static int m_worldLevel;
}

public partial class MessageHud : MonoBehaviour
{
    public static MessageHud m_instance;
    public Component m_messageText;
    public Component m_messageIcon;
}

public partial class Minimap : MonoBehaviour
{
    public TMP_Text m_biomeNameSmall;
}

// A button is held while the key it is bound to is held.
public partial class ZInput
{
    public static readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>();
    public static bool GetButton(string name) { KeyCode k; return m_buttons.TryGetValue(name, out k) && Input.GetKey(k); }
}

public partial class Localization
{
    public static Localization instance { get; set; }
    public string m_language = "English";
    // Translations by $word.
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();

    // Each $word with a translation is replaced by it; other text stays as it is.
    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$\w+", m => { string s; return m_translations.TryGetValue(m.Value, out s) ? s : m.Value; });
    }
    public string GetSelectedLanguage() { return m_language; }
}
