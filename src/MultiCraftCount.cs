/*
 * While the inventory GUI is visible and a multi-craft input is active, it reads the selected
 * recipe through reflection each late frame. For a recipe with m_amount 1, it rewrites the title
 * as the localized item name followed by " x" and the multi-craft amount. Resolve finds every
 * type, member and method once and turns IsVisible and GetButton into delegates. Plain caches the
 * localized name per recipe object. That cache is dropped when the GUI is hidden or the title no
 * longer equals the plain name.
 */
using BepInEx.Configuration;
using System;
using System.Reflection;
using UnityEngine;

namespace VanillaFix
{
    // 12 - Multi-Craft Count
    //
    // For a recipe that makes one item, appends the multi-craft amount to the recipe's title
    // while multi-crafting. Runs in LateTick, after the game has written the title.
    internal sealed class MultiCraftCount : Module
    {
        bool m_resolved;
        Type tLocalization;
        /// <summary>
        /// All of these are filled once by Resolve.
        /// </summary>
        FieldInfo fInstance, fSelected, fTitle, fMultiAmount, fTouch, fAmount, fItem, fItemData, fShared, fName;
        PropertyInfo pRecipe, pItemData, pText;
        MethodInfo mLocalize;
        /// <summary>
        /// Calls to the static InventoryGui.IsVisible and ZInput.GetButton(string), made into
        /// delegates so each frame avoids MethodInfo.Invoke where possible.
        /// </summary>
        Func<bool> m_visible;
        Func<string, bool> m_button;

        // The localized name of the last recipe looked at.
        System.Object m_recipe;             // RecipeDataPair.Recipe, compared by reference
        string m_plain;

        public override string Title { get { return "Multi-Craft Count"; } }
        protected override string Section { get { return "12 - Multi-Craft Count"; } }
        protected override bool DefaultOn { get { return true; } }
        protected override string Description
        {
            get { return "While you hold Shift (or the left stick) to craft five at once, the recipe's title shows \"x5\" for recipes that make one item, as it already shows \"x10\" for a recipe that makes two. Display only."; }
        }

        /// <summary>
        /// The module has no settings of its own.
        /// </summary>
        protected override void BindSettings(ConfigFile cfg) { }

        bool Resolve()
        {
            if (m_resolved) return true;
            Type tGui = R.Type("InventoryGui");
            Type tPair = R.Type("InventoryGui+RecipeDataPair");
            Type tRecipe = R.Type("Recipe");
            Type tItemDrop = R.Type("ItemDrop");
            Type tItemData = R.Type("ItemDrop+ItemData");
            Type tShared = R.Type("ItemDrop+ItemData+SharedData");
            Type tInput = R.Type("ZInput");
            tLocalization = R.Type("Localization");
            // Returns false without calling Broken while a type is absent, and m_resolved stays
            // false.
            if (tGui == null || tPair == null || tRecipe == null || tItemDrop == null || tItemData == null || tShared == null || tInput == null || tLocalization == null) return false;

            fInstance = R.Field(tGui, "m_instance");
            fSelected = R.Field(tGui, "m_selectedRecipe");
            fTitle = R.Field(tGui, "m_recipeName");
            fMultiAmount = R.Field(tGui, "m_multiCraftAmount");
            fTouch = R.Field(tGui, "m_touchMultiCrafting");
            pRecipe = tPair.GetProperty("Recipe", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            pItemData = tPair.GetProperty("ItemData", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            fAmount = R.Field(tRecipe, "m_amount");
            fItem = R.Field(tRecipe, "m_item");
            fItemData = R.Field(tItemDrop, "m_itemData");
            fShared = R.Field(tItemData, "m_shared");
            fName = R.Field(tShared, "m_name");
            // The title's text property is looked up on the declared type of the field.
            pText = fTitle != null ? fTitle.FieldType.GetProperty("text", BindingFlags.Instance | BindingFlags.Public) : null;
            MethodInfo mIsVisible = R.Method(tGui, "IsVisible");
            MethodInfo mGetButton = R.Method(tInput, "GetButton", typeof(string));
            mLocalize = R.Method(tLocalization, "Localize", typeof(string));

            // R.Missing gives back a message about what is absent, or null when every member was
            // found.
            string missing = R.Missing(fInstance, "InventoryGui.m_instance", fSelected, "InventoryGui.m_selectedRecipe", fTitle, "InventoryGui.m_recipeName", fMultiAmount, "InventoryGui.m_multiCraftAmount", fTouch, "InventoryGui.m_touchMultiCrafting", pRecipe, "RecipeDataPair.Recipe", pItemData, "RecipeDataPair.ItemData", fAmount, "Recipe.m_amount", fItem, "Recipe.m_item", fItemData, "ItemDrop.m_itemData", fShared, "ItemData.m_shared", fName, "SharedData.m_name", pText, "the title's text", mIsVisible, "InventoryGui.IsVisible()", mGetButton, "ZInput.GetButton(string)", mLocalize, "Localization.Localize(string)");
            if (missing != null)
            {
                Broken(missing);
                return false;
            }

            // Binding to a static method needs no target; if the signatures do not bind, the
            // fallback calls the same methods through reflection.
            try
            {
                m_visible = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), mIsVisible);
                m_button = (Func<string, bool>)Delegate.CreateDelegate(typeof(Func<string, bool>), mGetButton);
            }
            catch (Exception)
            {
                m_visible = delegate { return (bool)mIsVisible.Invoke(null, null); };
                m_button = button => (bool)mGetButton.Invoke(null, new object[] { button });
            }

            m_resolved = true;
            return true;
        }

        /// <summary>
        /// There is no per-frame work here; everything happens in LateRun.
        /// </summary>
        protected override void Run() { }

        protected override void LateRun()
        {
            if (!Resolve()) return;

            if (!m_visible()) { m_recipe = null; return; }
            object gui = fInstance.GetValue(null);
            if (gui == null) return;
            // Multi-crafting counts as active when AltPlace or JoyLStick is held or the GUI's
            // touch flag is set.
            bool alt = m_button("AltPlace") || m_button("JoyLStick") || (bool)fTouch.GetValue(gui);
            if (!alt) return;

            object pair = fSelected.GetValue(gui);
            // Casting to UnityEngine.Object makes a destroyed recipe compare equal to null.
            UnityEngine.Object recipe = pRecipe.GetValue(pair, null) as UnityEngine.Object;
            // Only entries whose ItemData is null are changed.
            if (recipe == null || pItemData.GetValue(pair, null) != null) return;
            if ((int)fAmount.GetValue(recipe) != 1) return;                     // two and up already display "x<m_amount * multiplier>"

            Component title = fTitle.GetValue(gui) as Component;
            if (title == null) return;
            string plain = Plain(recipe);
            if (plain == null) return;
            if (pText.GetValue(title, null) as string != plain) { m_recipe = null; return; }       // the title is not the plain name, leave it alone
            // For example, the plain name "Bronze" with an amount of 5 becomes "Bronze x5"; in a
            // later frame that text no longer equals the plain name, so nothing is added a second
            // time.
            pText.SetValue(title, plain + " x" + (int)fMultiAmount.GetValue(gui), null);
        }

        /// <summary>
        /// Follows the recipe's m_item through m_itemData, m_shared and m_name, then runs the name
        /// through Localization.Localize; it returns null if any link in that chain is missing.
        /// </summary>
        string Plain(UnityEngine.Object recipe)
        {
            // The reference comparison skips the reflection chain while the same recipe stays
            // selected.
            if (ReferenceEquals(recipe, m_recipe)) return m_plain;

            object localization = R.Instance(tLocalization);
            UnityEngine.Object item = fItem.GetValue(recipe) as UnityEngine.Object;
            if (localization == null || item == null) return null;
            object data = fItemData.GetValue(item);
            object shared = data != null ? fShared.GetValue(data) : null;
            string name = shared != null ? fName.GetValue(shared) as string : null;
            if (name == null) return null;

            m_plain = mLocalize.Invoke(localization, new object[] { name }) as string;
            m_recipe = recipe;
            return m_plain;
        }
    }
}
