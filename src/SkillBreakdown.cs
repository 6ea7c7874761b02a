/*
 * Adds skill-dependent numbers to the hovered item's tooltip and to the crafting panel's recipe
 * description by rewriting their text on each LateRun after the game has set it. Resolve looks up
 * the game's types, fields and methods by reflection. LateRun then passes the local player and the
 * key state to HoverTooltip and CraftingPanel, which find the item shown, call Rewrite and write
 * its result back. Rewrite rebuilds the game's own damage, block and cost lines through SkillText
 * and replaces a line only when the rebuilt copy matches the game's text exactly; otherwise it
 * warns once. Both rewriters remember the game's text and their own, so their earlier output is
 * never taken for new game text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace VanillaFix
{
	internal sealed class SkillBreakdown : Module
	{
		/// <summary>
		/// Converted into the game's skill type enum in Resolve (m_blocking) and used to read the
		/// level behind the block armour line.
		/// </summary>
		private const int Blocking = 6;
		/// <summary>
		/// Seconds of unscaled time between forced rebuilds, so costs that depend on current
		/// health, level or effects are refreshed even when neither the text nor the key has
		/// changed.
		/// </summary>
		private const float RefreshInterval = 0.5f;

		public override string Title { get { return "Skill Breakdown"; } }
		protected override string Section { get { return "14 - Skill Breakdown"; } }
		protected override bool DefaultOn { get { return false; } }
		protected override string Description
		{
			get { return "Item tooltips show the stamina, eitr and health an attack costs before your skill takes its share off; this adds what it actually costs you now, in brackets. While you hold the key below, the numbers in brackets (damage ranges, block armour, costs) show their values at skill level 0 with no effects, followed by how much your skill and your current effects add or take off. Works in the inventory, in chests and in the crafting panel. Display only."; }
		}

		private ConfigEntry<KeyCode> m_key;

		protected override void BindSettings(ConfigFile cfg)
		{
			// With KeyCode.None, LateRun treats the key as never held, so the breakdown never
			// shows but the actual-cost brackets are still added.
			m_key = cfg.Bind(Section, "Key", KeyCode.LeftShift,
				"Hold this key to see the breakdown. Holding it does nothing else in the inventory; Shift+click still splits a stack and Shift at a workbench still crafts five at once, as in the game.");
		}

		// Resolved once.
		private bool m_resolved, m_warned;
		private Type tSkillType;
		/// <summary>
		/// Every lookup here is filled by Resolve and used afterwards without null checks, which
		/// relies on Resolve returning false while any of them is missing.
		/// </summary>
		private FieldInfo fCurrent, fTooltipGo, fGui, fPlayerGrid, fContainerGrid, fRecipeDesc, fSelected;
		private FieldInfo fInventory, fElements, fElementTooltip;
		private FieldInfo fItem, fItemData, fShared, fSkillType, fQuality, fItemWorldLevel, fWorldLevel;
		private FieldInfo fPlayerSkills, fSkillData, fLevel;
		private FieldInfo fAttack, fAttacker, fWeapon, fStamina, fEitr, fHealth, fHealthPercent, fDraw;
		private FieldInfo[] fDamage;
		private PropertyInfo pRecipe, pPairItem, pText;
		private MethodInfo mWidth, mItemAt, mDamage, mTooltipString, mSkillLevel, mBaseBlock, mBlockTooltip;
		private MethodInfo mLocalize, mLanguage, mClone;
		private MethodInfo mAttackStamina, mAttackEitr, mAttackHealth, mDrawStamina, mGetHealth;
		private Type tTmp, tLocalization;
		/// <summary>
		/// The static InventoryGui.IsVisible bound as a delegate, or wrapped in a reflective call
		/// when a direct delegate cannot be made.
		/// </summary>
		private Func<bool> m_visible;
		private object m_blocking;

		/// <summary>
		/// m_resolved is set only at the very end, so a call that finds a missing type or member
		/// returns false and the whole lookup runs again on the next call.
		/// </summary>
		private bool Resolve()
		{
			if (m_resolved) return true;

			Type tTooltip = R.Type("UITooltip");
			Type tGui = R.Type("InventoryGui");
			Type tPair = R.Type("InventoryGui+RecipeDataPair");
			Type tGrid = R.Type("InventoryGrid");
			Type tElement = R.Type("InventoryElement");
			Type tInventory = R.Type("Inventory");
			Type tRecipe = R.Type("Recipe");
			Type tItemDrop = R.Type("ItemDrop");
			Type tItemData = R.Type("ItemDrop+ItemData");
			Type tShared = R.Type("ItemDrop+ItemData+SharedData");
			Type tDamage = R.Type("HitData+DamageTypes");
			Type tAttack = R.Type("Attack");
			Type tCharacter = R.Type("Character");
			Type tGame = R.Type("Game");
			Type tPlayer = R.Type("Player");
			Type tSkills = R.Type("Skills");
			Type tSkill = R.Type("Skills+Skill");
			tSkillType = R.Type("Skills+SkillType");
			tLocalization = R.Type("Localization");
			if (tTooltip == null || tGui == null || tPair == null || tGrid == null || tElement == null || tInventory == null
				|| tRecipe == null || tItemDrop == null || tItemData == null || tShared == null || tDamage == null || tAttack == null
				|| tCharacter == null || tGame == null || tPlayer == null || tSkills == null || tSkill == null || tSkillType == null || tLocalization == null)
				return false;

			fCurrent = R.Field(tTooltip, "m_current");
			fTooltipGo = R.Field(tTooltip, "m_tooltip");
			fGui = R.Field(tGui, "m_instance");
			fPlayerGrid = R.Field(tGui, "m_playerGrid");
			fContainerGrid = R.Field(tGui, "m_containerGrid");
			fRecipeDesc = R.Field(tGui, "m_recipeDecription");
			fSelected = R.Field(tGui, "m_selectedRecipe");
			fInventory = R.Field(tGrid, "m_inventory");
			fElements = R.Field(tGrid, "m_elements");
			fElementTooltip = R.Field(tElement, "m_tooltip");
			fItem = R.Field(tRecipe, "m_item");
			fItemData = R.Field(tItemDrop, "m_itemData");
			fShared = R.Field(tItemData, "m_shared");
			fSkillType = R.Field(tShared, "m_skillType");
			fQuality = R.Field(tItemData, "m_quality");
			fItemWorldLevel = R.Field(tItemData, "m_worldLevel");
			fWorldLevel = R.Field(tGame, "m_worldLevel");

			fPlayerSkills = R.Field(tPlayer, "m_skills");
			fSkillData = R.Field(tSkills, "m_skillData");
			fLevel = R.Field(tSkill, "m_level");

			fAttack = R.Field(tShared, "m_attack");
			fAttacker = R.Field(tAttack, "m_character");
			fWeapon = R.Field(tAttack, "m_weapon");
			fStamina = R.Field(tAttack, "m_attackStamina");
			fEitr = R.Field(tAttack, "m_attackEitr");
			fHealth = R.Field(tAttack, "m_attackHealth");
			fHealthPercent = R.Field(tAttack, "m_attackHealthPercentage");
			fDraw = R.Field(tAttack, "m_drawStaminaDrain");

			// One entry per name in SkillText.DamageFields, in the same order, because Rewrite
			// hands the read values to SkillText.Damage by index.
			fDamage = new FieldInfo[SkillText.DamageFields.Length];
			string missingDamage = null;
			for (int i = 0; i < fDamage.Length; i++)
			{
				fDamage[i] = R.Field(tDamage, SkillText.DamageFields[i]);
				// Only the last missing damage field name is kept; all damage fields are reported
				// through a single pair in the R.Missing call.
				if (fDamage[i] == null) missingDamage = "DamageTypes." + SkillText.DamageFields[i];
			}

			pRecipe = tPair.GetProperty("Recipe", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
			pPairItem = tPair.GetProperty("ItemData", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
			// The type of the recipe description's text component; FindText looks for this same
			// type inside the tooltip, so one pText property reads and writes both texts.
			tTmp = fRecipeDesc != null ? fRecipeDesc.FieldType : null;
			pText = tTmp != null ? tTmp.GetProperty("text", BindingFlags.Public | BindingFlags.Instance) : null;

			mWidth = R.Method(tInventory, "GetWidth");
			mItemAt = R.Method(tInventory, "GetItemAt", typeof(int), typeof(int));
			mDamage = R.Method(tItemData, "GetDamage", typeof(int), typeof(float));
			mTooltipString = R.Method(tDamage, "GetTooltipString", tSkillType);
			mSkillLevel = R.Method(tSkills, "GetSkillLevel", tSkillType);
			mBaseBlock = R.Method(tItemData, "GetBaseBlockPower", typeof(int));
			mBlockTooltip = R.Method(tItemData, "GetBlockPowerTooltip", typeof(int));
			mLocalize = R.Method(tLocalization, "Localize", typeof(string));
			mLanguage = R.Method(tLocalization, "GetSelectedLanguage");
			mClone = R.Method(tAttack, "Clone");
			mAttackStamina = R.Method(tAttack, "GetAttackStamina");
			mAttackEitr = R.Method(tAttack, "GetAttackEitr", tCharacter, tItemData);
			mAttackHealth = R.Method(tAttack, "GetAttackHealth");
			mDrawStamina = R.Method(tItemData, "GetDrawStaminaDrain");
			mGetHealth = R.Method(tCharacter, "GetHealth");

			MethodInfo mVisible = R.Method(tGui, "IsVisible");

			// Each lookup is paired with a readable name for the message given to Broken; the
			// damage fields share one pair whose value is "" when all were found and null
			// otherwise.
			string broken = R.Missing(fCurrent, "UITooltip.m_current", fTooltipGo, "UITooltip.m_tooltip",
				fGui, "InventoryGui.m_instance", fPlayerGrid, "InventoryGui.m_playerGrid", fContainerGrid, "InventoryGui.m_containerGrid",
				fRecipeDesc, "InventoryGui.m_recipeDecription", fSelected, "InventoryGui.m_selectedRecipe",
				fInventory, "InventoryGrid.m_inventory", fElements, "InventoryGrid.m_elements", fElementTooltip, "InventoryElement.m_tooltip",
				fItem, "Recipe.m_item", fItemData, "ItemDrop.m_itemData", fShared, "ItemData.m_shared",
				fSkillType, "SharedData.m_skillType", fQuality, "ItemData.m_quality", fItemWorldLevel, "ItemData.m_worldLevel", fWorldLevel, "Game.m_worldLevel",
				fPlayerSkills, "Player.m_skills", fSkillData, "Skills.m_skillData", fLevel, "Skill.m_level",
				missingDamage == null ? "" : null, missingDamage,
				fAttack, "SharedData.m_attack", fAttacker, "Attack.m_character", fWeapon, "Attack.m_weapon",
				fStamina, "Attack.m_attackStamina", fEitr, "Attack.m_attackEitr", fHealth, "Attack.m_attackHealth",
				fHealthPercent, "Attack.m_attackHealthPercentage", fDraw, "Attack.m_drawStaminaDrain",
				pRecipe, "RecipeDataPair.Recipe", pPairItem, "RecipeDataPair.ItemData", pText, "the text's text",
				mWidth, "Inventory.GetWidth()", mItemAt, "Inventory.GetItemAt(int, int)", mDamage, "ItemData.GetDamage(int, float)",
				mTooltipString, "DamageTypes.GetTooltipString(SkillType)", mSkillLevel, "Skills.GetSkillLevel(SkillType)",
				mBaseBlock, "ItemData.GetBaseBlockPower(int)", mBlockTooltip, "ItemData.GetBlockPowerTooltip(int)",
				mLocalize, "Localization.Localize(string)", mLanguage, "Localization.GetSelectedLanguage()",
				mClone, "Attack.Clone()", mAttackStamina, "Attack.GetAttackStamina()", mAttackEitr, "Attack.GetAttackEitr(Character, ItemData)",
				mAttackHealth, "Attack.GetAttackHealth()", mDrawStamina, "ItemData.GetDrawStaminaDrain()", mGetHealth, "Character.GetHealth()",
				mVisible, "InventoryGui.IsVisible()");
			if (broken != null) { Broken(broken); return false; }

			try { m_visible = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), mVisible); }
			catch (Exception) { m_visible = delegate { return (bool)mVisible.Invoke(null, null); }; }

			// A boxed enum value, so it can be passed to GetSkillLevel and used as a key into the
			// skill data dictionary in SavedLevel.
			m_blocking = Enum.ToObject(tSkillType, Blocking);

			m_resolved = true;
			return true;
		}

		// A whole tooltip, rebuilt only when it changes (our own rewrite counts as a change).
		private GameObject m_tipObject;
		/// <summary>
		/// Looked up again only when the tooltip object itself changes.
		/// </summary>
		private Component m_tipText;
		private string m_seen;      // the text as we saw it last
		/// <summary>
		/// Key state when m_seen was recorded; a change of key forces a rebuild even if the text is
		/// unchanged.
		/// </summary>
		private bool m_seenHeld;
		private string m_original;  // what the game wrote
		private string m_written;   // what we wrote (null while the tooltip is the game's)

		// The crafting panel, rebuilt when its text or the key changes, and on each refresh.
		private string m_recipeGame, m_recipeOurs;
		private bool m_recipeHeld;

		/// <summary>
		/// Unscaled time at which LateRun next forces a rebuild.
		/// </summary>
		private float m_nextRefresh;

		protected override void Run() { }

		protected override void LateRun()
		{
			if (!Resolve()) return;

			KeyCode key = m_key.Value;
			bool held = key != KeyCode.None && Input.GetKey(key);
			// Unscaled time keeps refreshes going while the game is paused or slowed; with
			// m_nextRefresh at 10.0, a call at 10.2 does not refresh, and one at 10.5 does and
			// sets the next to 11.0.
			float t = Time.unscaledTime;
			bool refresh = t >= m_nextRefresh;
			if (refresh) m_nextRefresh = t + RefreshInterval;

			Component player = R.LocalPlayer();
			if (player == null) return;

			HoverTooltip(player, held, refresh);
			CraftingPanel(player, held, refresh);
		}

		protected override void OnDisable()
		{
			// Puts the game's tooltip text back only if the tooltip still shows our rewrite, then
			// forgets the saved strings so a later enable starts from fresh game text.
			if (m_written != null && m_tipText != null && pText != null
				&& pText.GetValue(m_tipText, null) as string == m_written)
				pText.SetValue(m_tipText, m_original, null);

			m_seen = m_original = m_written = null;
			m_recipeGame = m_recipeOurs = null;
		}

		private void HoverTooltip(Component player, bool held, bool refresh)
		{
			GameObject go = fTooltipGo.GetValue(null) as GameObject;
			Component comp = fCurrent.GetValue(null) as Component;
			if (go == null || comp == null) return;

			// A different tooltip object means the cached text component and saved strings belong
			// to another object, so all are reset.
			if (!ReferenceEquals(go, m_tipObject))
			{
				m_tipObject = go;
				m_tipText = FindText(go.transform);
				m_seen = m_original = m_written = null;
			}
			if (m_tipText == null) return;

			string text = pText.GetValue(m_tipText, null) as string;
			if (text == null) return;

			// Nothing the rewrite depends on has changed since the last pass.
			if (text == m_seen && held == m_seenHeld && !refresh) return;

			// What the game actually wrote: the text we see now unless it is our own earlier rewrite.
			string original = m_written != null && text == m_written ? m_original : text;

			object item = HoveredItem(comp);
			string rewritten = item == null ? null
				: Rewrite(original, item, (int)fQuality.GetValue(item), (int)fItemWorldLevel.GetValue(item), player, held);
			if (rewritten == null) rewritten = original;

			// When the rewrite is no longer needed, rewritten equals original while the shown text
			// is still our earlier output, so this puts the game's text back.
			if (rewritten != text) pText.SetValue(m_tipText, rewritten, null);

			m_original = original;
			// m_written stays null when nothing was changed, so a later identical game text is not
			// taken for ours.
			m_written = rewritten == original ? null : rewritten;
			m_seen = rewritten;
			m_seenHeld = held;
		}

		private void CraftingPanel(Component player, bool held, bool refresh)
		{
			// Runs only while the inventory panel is visible, and keeps the game's and our text in
			// m_recipeGame and m_recipeOurs the same way HoverTooltip does.
			if (!m_visible()) return;

			object gui = fGui.GetValue(null);
			if (gui == null) return;

			Component desc = fRecipeDesc.GetValue(gui) as Component;
			if (desc == null) return;

			string text = pText.GetValue(desc, null) as string;
			if (text == null) return;

			// Rebuild only when the text or the key changes, or on a refresh.
			string original = m_recipeOurs != null && text == m_recipeOurs ? m_recipeGame : text;
			if (original != m_recipeGame || held != m_recipeHeld || refresh)
			{
				m_recipeGame = original;
				m_recipeHeld = held;
				// Cleared first, so a selection without an item, or a Rewrite that changes
				// nothing, leaves the game's description untouched.
				m_recipeOurs = null;

				object selected = fSelected.GetValue(gui);
				UnityEngine.Object recipe = selected == null ? null : pRecipe.GetValue(selected, null) as UnityEngine.Object;
				UnityEngine.Object itemDrop = recipe == null ? null : fItem.GetValue(recipe) as UnityEngine.Object;
				if (itemDrop != null)
				{
					object item = fItemData.GetValue(itemDrop);
					object pair = pPairItem.GetValue(selected, null);
					// With an item in the pair, lines are computed at that item's quality plus
					// one, e.g. quality 2 gives 3; without one, at quality 1.
					int quality = pair == null ? 1 : (int)fQuality.GetValue(pair) + 1;
					// The world level comes from the running game, not from an item.
					m_recipeOurs = Rewrite(original, item, quality, (int)fWorldLevel.GetValue(null), player, held);
				}
			}

			// Re-applied whenever the shown text differs, so if the game writes the same
			// description again without a rebuild, the stored rewrite is put back.
			if (m_recipeOurs != null && text != m_recipeOurs)
				pText.SetValue(desc, m_recipeOurs, null);
		}

		/// <summary>
		/// Depth-first search of the descendants of root, not root itself, for the first one named
		/// "Text"; children are pushed last-first so they pop in hierarchy order. Returns null when
		/// no such descendant exists or it lacks a component of the text type.
		/// </summary>
		private Component FindText(Transform root)
		{
			Stack<Transform> stack = new Stack<Transform>();
			Transform t = root;
			do
			{
				for (int i = t.childCount - 1; i >= 0; i--) stack.Push(t.GetChild(i));
				if (stack.Count == 0) return null;
				t = stack.Pop();
			}
			while (t.name != "Text");

			return t.GetComponent(tTmp);
		}

		private object HoveredItem(Component tooltip)
		{
			object gui = fGui.GetValue(null);
			if (gui == null) return null;

			object item = ItemInGrid(fPlayerGrid.GetValue(gui) as Component, tooltip);
			// The player grid is checked first, so a tooltip found in both grids gives the
			// player's item.
			return item ?? ItemInGrid(fContainerGrid.GetValue(gui) as Component, tooltip);
		}

		private object ItemInGrid(Component grid, Component tooltip)
		{
			if (grid == null) return null;
			object inv = fInventory.GetValue(grid);
			IList elements = fElements.GetValue(grid) as IList;
			if (inv == null || elements == null) return null;

			int w = (int)mWidth.Invoke(inv, null);
			// A width of 0 or less returns null before the division and modulo below.
			if (w <= 0) return null;

			for (int i = 0; i < elements.Count; i++)
			{
				object el = elements[i];
				// The hovered slot is the element whose tooltip is the very component UITooltip
				// reports as current.
				if (el != null && ReferenceEquals(fElementTooltip.GetValue(el), tooltip))
					return mItemAt.Invoke(inv, new object[] { i % w, i / w });
			}
			return null;
		}

		// -------------------------------------------------------------- the rewrite

		private string Rewrite(string text, object item, int quality, float worldLevel, Component player, bool held)
		{
			// Returns null when an input is missing or nothing changed, so callers keep the game's
			// text; otherwise the text with each matched line replaced.
			if (item == null) return null;

			object skills = fPlayerSkills.GetValue(player);
			object shared = fShared.GetValue(item);
			if (skills == null || shared == null) return null;

			object loc = R.Instance(tLocalization);
			if (loc == null) return null;

			// Selects the Japanese wording of the added suffix; the game lines themselves are
			// localized in Swap.
			bool ja = (string)mLanguage.Invoke(loc, null) == "Japanese";
			string result = text;

			object skill = fSkillType.GetValue(shared);
			// Items whose skill type has value 0 get no damage breakdown.
			if (held && Convert.ToInt32(skill) != 0)
			{
				object damage = mDamage.Invoke(item, new object[] { quality, worldLevel });
				string line = mTooltipString.Invoke(damage, new object[] { skill }) as string;
				if (!string.IsNullOrEmpty(line))
				{
					float[] values = new float[fDamage.Length];
					for (int i = 0; i < values.Length; i++) values[i] = (float)fDamage[i].GetValue(damage);
					float level = (float)mSkillLevel.Invoke(skills, new object[] { skill });
					// Effective level includes active modifiers; the saved level is the floored
					// stored one, so the suffix splits the skill's share from the effects' share.
					float saved = SavedLevel(skills, skill);
					string mine, ours;
					SkillText.Damage(values, level, saved, ja, out mine, out ours);
					// The rebuilt line must equal the game's damage tooltip string exactly;
					// otherwise the line is left alone and a warning is logged.
					if (mine != line)
						Mismatch("damage");
					else
						result = Swap(result, loc, mine, ours);
				}
			}

			if (held)
			{
				float basePower = (float)mBaseBlock.Invoke(item, new object[] { quality });
				// Items with a base block power of 1 or less get no block breakdown.
				if (basePower > 1f)
				{
					float power = (float)mBlockTooltip.Invoke(item, new object[] { quality });
					float level = (float)mSkillLevel.Invoke(skills, new object[] { m_blocking });
					float saved = SavedLevel(skills, m_blocking);
					string mine, ours;
					SkillText.Block(basePower, level, saved, ja, out mine, out ours);
					// The check compares against the game's block tooltip value rounded the same
					// way, not against the tooltip text itself.
					if (mine != SkillText.BlockLineFor(basePower, power))
						Mismatch("block armour");
					else
						result = Swap(result, loc, mine, ours);
				}
			}

			// Costs runs whether or not the key is held, so the actual cost in brackets is always
			// added.
			result = Costs(result, item, shared, skill, skills, player, loc, held, ja);

			return result == text ? null : result;
		}

		// The stamina, eitr, health and draw the hit costs, with what it actually costs
		// you. The cost is read from a clone of the attack set up with your character and
		// this item.
		private string Costs(string text, object item, object shared, object skill, object skills, Component player, object loc, bool held, bool ja)
		{
			object attack = fAttack.GetValue(shared);
			if (attack == null) return text;

			float stamina = (float)fStamina.GetValue(attack);
			float eitr = (float)fEitr.GetValue(attack);
			float health = (float)fHealth.GetValue(attack);
			float percent = (float)fHealthPercent.GetValue(attack);
			float draw = (float)fDraw.GetValue(attack);
			// An attack with no positive cost of any kind leaves the text unchanged.
			if (stamina <= 0f && eitr <= 0f && health <= 0f && percent <= 0f && draw <= 0f) return text;

			// The share left at the saved level, e.g. level 50 gives 1 − 0.33 × 0.5 = 0.835 of the
			// bare cost.
			float kept = SkillText.CostKept(SavedLevel(skills, skill));

			// The character and weapon are set on a clone, so the item's shared attack object is
			// never written to.
			object clone = mClone.Invoke(attack, null);
			if (clone == null) return text;
			fAttacker.SetValue(clone, player);
			fWeapon.SetValue(clone, item);

			string mine, ours;
			if (stamina > 0f)
			{
				SkillText.Cost(SkillText.StaminaLine, stamina, kept, (float)mAttackStamina.Invoke(clone, null), held, ja, out mine, out ours);
				text = Swap(text, loc, mine, ours);
			}
			if (eitr > 0f)
			{
				SkillText.Cost(SkillText.EitrLine, eitr, kept, (float)mAttackEitr.Invoke(clone, new object[] { player, item }), held, ja, out mine, out ours);
				text = Swap(text, loc, mine, ours);
			}
			if (health > 0f || percent > 0f)
			{
				// Both costs come out of one number, which is split between them in proportion.
				float available = health + (float)mGetHealth.Invoke(player, null) * percent / 100f;
				// With nothing to split, no health line is rewritten.
				if (available > 0f)
				{
					// E.g. a flat cost of 10 plus 5% of 100 current health gives 15 available; if
					// the game reports 12, share is 0.8, so the lines show 8 and 4%.
					float share = (float)mAttackHealth.Invoke(clone, null) / available;
					if (health > 0f)
					{
						SkillText.Cost(SkillText.HealthLine, health, kept, health * share, held, ja, out mine, out ours);
						text = Swap(text, loc, mine, ours);
					}
					if (percent > 0f)
					{
						SkillText.Cost(SkillText.HealthPercentLine, percent, kept, percent * share, held, ja, out mine, out ours);
						text = Swap(text, loc, mine, ours);
					}
				}
			}
			if (draw > 0f)
			{
				// Per second, which is how the game reports it.
				SkillText.Cost(SkillText.DrawLine, draw, kept, (float)mDrawStamina.Invoke(item, null), held, ja, out mine, out ours);
				text = Swap(text, loc, mine, ours);
			}

			return text;
		}

		private float SavedLevel(object skills, object skill)
		{
			// Stored level of a skill, floored, e.g. 23.7 gives 23; 0 when the dictionary is
			// missing, has no entry, or the entry is null.
			IDictionary dict = fSkillData.GetValue(skills) as IDictionary;
			if (dict == null || !dict.Contains(skill)) return 0f;

			object info = dict[skill];
			return info == null ? 0f : Mathf.Floor((float)fLevel.GetValue(info));
		}

		// Both lines go through the language lookup before the search.
		private string Swap(string text, object loc, string mine, string ours)
		{
			string key = mLocalize.Invoke(loc, new object[] { mine }) as string;
			string replacement = mLocalize.Invoke(loc, new object[] { ours }) as string;
			// An empty localized key or a null replacement leaves the text unchanged.
			if (string.IsNullOrEmpty(key) || replacement == null) return text;

			// Only the first ordinal occurrence is replaced; a localized game line that is not
			// found leaves the text unchanged.
			int i = text.IndexOf(key, StringComparison.Ordinal);
			if (i < 0) return text;

			return text.Substring(0, i) + replacement + text.Substring(i + key.Length);
		}

		private void Mismatch(string what)
		{
			// Warns once per module instance, for whichever line mismatched first; later
			// mismatches of any kind are silent.
			if (m_warned) return;
			m_warned = true;
			Plugin.Log.LogWarning(Title + ": the game's " + what + " line is not written the way this module expects, so it is left as it is. The game or another mod has probably changed it.");
		}
	}
}
