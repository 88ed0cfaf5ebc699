/*
 * Decides whether an item may be ground and turns grinding into owed materials, counted in
 * thousandths per prefab name. CanGrind rejects equipped, blacklisted and trader-sold items. It
 * then requires either an enabled recipe that recovers a material or, for magic items with enchant
 * returns on, a nonempty enchant cost. AddReturns adds crafting returns, enchanting returns or
 * both into the caller's milli dictionary. Recipes come from a cache keyed by shared name, rebuilt
 * when the ObjectDB instance or its recipe count changes, and the sold names are rebuilt per
 * scene. Enabled hands back the one Scratch list, so its contents last only until the next call.
 */
using System;
using System.Collections.Generic;
using EpicLootAPI;
using UnityEngine;

namespace DvergerAutomation
{
    /// <summary>
    /// Which materials a grindable item returns, and in what order they sit on the recipe.
    /// </summary>
    internal static class GrinderRecipes
    {
        /// <summary>
        /// An item's quality is clamped to 1..20 before the per-level cost loop.
        /// </summary>
        private const int MaxQuality = 20;

        private static readonly Dictionary<string, List<Recipe>> ByName = new Dictionary<string, List<Recipe>>();
        /// <summary>
        /// Starting at -1 means the first Refresh always builds the cache.
        /// </summary>
        private static int cachedCount = -1;

        private static ObjectDB cachedDb;
        private static ZNetScene soldFor;
        private static readonly HashSet<string> SoldNames = new HashSet<string>();

        /// <summary>
        /// The blacklist match ignores case and is tested against the drop prefab's name.
        /// </summary>
        private static readonly NameSet Blacklist = new NameSet(StringComparer.OrdinalIgnoreCase);
        private static readonly List<Recipe> Scratch = new List<Recipe>();

        internal static bool CanGrind(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null || item.m_equipped)
            {
                return false;
            }
            bool magic = EpicLootIntegration.IsMagicItem(item);
            // A magic item with both magic options off is refused before any other lookup.
            if (magic && !ValConfig.GrinderMagicMundane.Value && !ValConfig.GrinderMagicEnchant.Value)
            {
                return false;
            }
            if (item.m_dropPrefab == null)
            {
                return false;
            }
            if (Blacklist.Contains(ValConfig.GrinderBlacklist.Value, item.m_dropPrefab.name))
            {
                return false;
            }
            // Items a trader sells are not ground.
            if (IsSold(item.m_shared.m_name))
            {
                return false;
            }
            // Crafting materials are tried first. Failing that, the item is grindable only if
            // enchant returns apply and its enchant cost is not empty.
            if (ReturnsMundane(magic) && HasRecipes(item))
            {
                return true;
            }
            return ReturnsMagic(magic) && EpicLootIntegration.EnchantCost(item).Count > 0;
        }

        /// <summary>
        /// Mundane items always return crafting materials; magic ones only when enabled.
        /// </summary>
        private static bool ReturnsMundane(bool magic)
            => !magic || ValConfig.GrinderMagicMundane.Value;

        private static bool ReturnsMagic(bool magic)
            => magic && ValConfig.GrinderMagicEnchant.Value;

        /// <summary>
        /// Items per grind: for stackable items the largest amount one of their recipes
        /// makes, otherwise one.
        /// </summary>
        internal static int CraftUnit(ItemDrop.ItemData item)
        {
            // A non-stackable item is ground one at a time.
            if (item == null || item.m_shared == null || item.m_shared.m_maxStackSize <= 1)
            {
                return 1;
            }
            int unit = 0;
            foreach (var recipe in Enabled(item))
            {
                // For example, recipes making 1 and 20 of an item give 20, clamped to the max
                // stack. With no enabled recipe, unit stays 0 and the clamp lifts it to 1.
                unit = Mathf.Max(unit, recipe.m_amount);
            }
            return Mathf.Clamp(unit, 1, item.m_shared.m_maxStackSize);
        }

        /// <summary>
        /// Adds what grinding <paramref name="units"/> of <paramref name="item"/> returns,
        /// per the enabled features, and reports whether anything was added.
        /// </summary>
        internal static bool AddReturns(ItemDrop.ItemData item, int units, float yield,
            Dictionary<string, long> milli)
        {
            if (item == null || item.m_shared == null || units <= 0)
            {
                return false;
            }
            bool magic = EpicLootIntegration.IsMagicItem(item);
            bool added = false;
            if (ReturnsMundane(magic))
            {
                // Both branches can add, and the result is true if either did.
                added |= AddCraftingReturns(item, units, yield, milli);
            }
            if (ReturnsMagic(magic))
            {
                added |= AddEnchantingReturns(item, units, yield, milli);
            }
            return added;
        }

        private static bool AddCraftingReturns(ItemDrop.ItemData item, int units, float yield,
            Dictionary<string, long> milli)
        {
            List<Recipe> recipes = Enabled(item);
            if (recipes.Count == 0)
            {
                return false;
            }

            bool stacked = item.m_shared.m_maxStackSize > 1;
            int quality = Mathf.Clamp(item.m_quality, 1, MaxQuality);

            // Any of the recipes may have made the item, so only the smallest amount of each
            // material across all of them is owed.
            Dictionary<string, float> owed = null;
            foreach (var recipe in recipes)
            {
                var cost = CostPerItem(recipe, quality, stacked);
                // The first recipe's map seeds the owed amounts.
                if (owed == null)
                {
                    owed = cost;
                    continue;
                }
                // The keys are copied because values change inside the loop. A material missing
                // from a later recipe drops to 0, and one found only in later recipes is never
                // added. For example, A needing Wood 2 and Stone 1 with B needing Wood 3 gives
                // Wood 2 and Stone 0.
                foreach (var name in new List<string>(owed.Keys))
                {
                    owed[name] = cost.TryGetValue(name, out float perItem) ? Mathf.Min(owed[name], perItem) : 0f;
                }
            }

            // Yield is clamped to 0..1, then scaled by units. With yield 0.5 and 4 units, Wood 2
            // becomes 4.0 owed.
            float scale = Mathf.Clamp01(yield) * units;
            bool added = false;
            foreach (var pair in owed)
            {
                added |= Owe(milli, pair.Key, pair.Value * scale);
            }
            return added;
        }

        private static bool AddEnchantingReturns(ItemDrop.ItemData item, int units, float yield,
            Dictionary<string, long> milli)
        {
            List<ItemAmount> cost = EpicLootIntegration.EnchantCost(item);
            if (cost.Count == 0)
            {
                return false;
            }

            float scale = Mathf.Clamp01(yield) * units;
            bool added = false;
            // Entries that are null, unnamed or without a positive amount are skipped.
            foreach (var ia in cost)
            {
                if (ia == null || string.IsNullOrEmpty(ia.Item) || ia.Amount <= 0)
                {
                    continue;
                }
                // Materials the game does not know are skipped.
                if (ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(ia.Item) == null)
                {
                    continue;
                }
                added |= Owe(milli, ia.Item, ia.Amount * scale);
            }
            return added;
        }

        private static bool Owe(Dictionary<string, long> milli, string prefab, float amount)
        {
            // Amounts are floored to thousandths with a small epsilon, so 1.2 held as 1.1999999
            // still becomes 1200. Anything under 0.001 adds nothing and returns false.
            long whole = (long)Math.Floor(amount * 1000.0 + 0.0001);
            if (whole <= 0)
            {
                return false;
            }
            // A prefab not yet in the map starts from 0.
            milli.TryGetValue(prefab, out long total);
            milli[prefab] = total + whole;
            return true;
        }

        private static Dictionary<string, float> CostPerItem(Recipe recipe, int quality, bool stackable)
        {
            var map = new Dictionary<string, float>();
            // Levels up to the item's max quality take non-upgrade resources, and levels above it
            // take upgrade resources.
            int max = Mathf.Max(1, recipe.m_item.m_itemData.m_shared.m_maxQuality);
            // The item count per craft is at least 1, so the divisions below never divide by zero.
            float perCraft = Mathf.Max(1, recipe.m_amount);

            // Stackable items crafted at a station with a skill also count the expected
            // multi-craft bonus, which spreads the materials over more items.
            if (stackable && recipe.m_craftingStation != null
                && recipe.m_craftingStation.m_craftingSkill != Skills.SkillType.None)
            {
                perCraft += ExpectedBonusPerCraft();
            }

            for (int q = 1; q <= quality; q++)
            {
                bool upgrade = q > max;
                foreach (var req in recipe.m_resources)
                {
                    if (req == null || req.m_resItem == null)
                    {
                        continue;
                    }
                    // A resource counts only if it is marked recoverable and its upgrade flag
                    // matches this level.
                    if (!req.m_recover || req.m_upgraderResource != upgrade)
                    {
                        continue;
                    }
                    int amount = req.GetAmount(q);
                    if (amount <= 0)
                    {
                        continue;
                    }
                    string name = req.m_resItem.gameObject.name;
                    map.TryGetValue(name, out float received);
                    // Level-1 amounts, and every level for stackable items, are spread over the
                    // items per craft. For example, 8 wood making 10 arrows with perCraft 10.375
                    // gives about 0.77 wood per arrow. Non-stackable items count higher levels in
                    // full.
                    map[name] = received + ((q == 1 || stackable) ? amount / perCraft : amount);
                }
            }
            return map;
        }

        /// <summary>
        /// Expected extra items per craft from the multi-craft bonus.
        /// </summary>
        private static float ExpectedBonusPerCraft()
        {
            // Without an inventory screen the defaults are used.
            var gui = InventoryGui.instance;
            // The chance, the crafts per batch and the bonus amount come from the inventory screen
            // when it exists.
            float p = Mathf.Clamp01(gui != null ? gui.m_craftBonusChance : 0.25f);
            int n = Mathf.Max(1, gui != null ? gui.m_multiCraftAmount : 5);
            int b = gui != null ? gui.m_craftBonusAmount : 1;

            float mean = n * p;
            float meanOfSquares = n * p * (1f - p) + mean * mean;
            // With X binomial(n, p), this is b times the expectation of X(X+1)/2, divided by n.
            // The defaults p 0.25, n 5, b 1 give mean 1.25, meanOfSquares 2.5, and (2.5 + 1.25) /
            // 2 / 5 = 0.375.
            return b * (meanOfSquares + mean) / 2f / n;
        }

        /// <summary>
        /// Whether any enabled recipe of the item gives back a material.
        /// </summary>
        private static bool HasRecipes(ItemDrop.ItemData item)
        {
            foreach (var recipe in Enabled(item))
            {
                foreach (var req in recipe.m_resources)
                {
                    // This ignores levels and upgrade flags, so any recoverable resource counts.
                    if (req != null && req.m_resItem != null && req.m_recover)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The recipes that can return something from this item, reusable across calls.
        /// </summary>
        private static List<Recipe> Enabled(ItemDrop.ItemData item)
        {
            // Cleared on every call, so a caller must finish with the list before calling Enabled
            // again.
            Scratch.Clear();
            Refresh();
            if (item == null || item.m_shared == null)
            {
                return Scratch;
            }
            if (!ByName.TryGetValue(item.m_shared.m_name, out List<Recipe> wanted))
            {
                return Scratch;
            }
            foreach (var recipe in wanted)
            {
                if (recipe == null || !recipe.m_enabled)
                {
                    continue;
                }
                // A single enabled recipe of this kind empties the whole result, so the item
                // counts as having no recipes.
                if (recipe.m_requireOnlyOneIngredient)
                {
                    // Another data model entirely.
                    Scratch.Clear();
                    return Scratch;
                }
                Scratch.Add(recipe);
            }
            return Scratch;
        }

        private static void Refresh()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null)
            {
                ByName.Clear();
                cachedDb = null;
                return;
            }
            // Only a different ObjectDB instance or a changed recipe count triggers a rebuild.
            if (db == cachedDb && db.m_recipes.Count == cachedCount)
            {
                return;
            }
            ByName.Clear();
            foreach (var recipe in db.m_recipes)
            {
                if (recipe == null || recipe.m_item == null || recipe.m_item.m_itemData == null)
                {
                    continue;
                }
                // The key is the crafted item's shared m_name, which is the same key Enabled looks
                // up.
                string name = recipe.m_item.m_itemData.m_shared.m_name;
                if (!ByName.TryGetValue(name, out List<Recipe> list))
                {
                    list = new List<Recipe>();
                    ByName[name] = list;
                }
                list.Add(recipe);
            }
            cachedDb = db;
            cachedCount = db.m_recipes.Count;
        }

        /// <summary>
        /// The merchants' <c>m_name</c> strings, gathered across every prefab carrying a
        /// <see cref="Trader"/>. The set is rebuilt only when the scene is a different scene.
        /// </summary>
        private static bool IsSold(string sharedName)
        {
            ZNetScene scene = ZNetScene.instance;
            // With no scene the previous set stays in use, and a new scene instance rebuilds it.
            if (scene != null && scene != soldFor)
            {
                SoldNames.Clear();
                foreach (var prefab in scene.m_prefabs)
                {
                    var trader = prefab != null ? prefab.GetComponent<Trader>() : null;
                    if (trader == null)
                    {
                        continue;
                    }
                    foreach (var offer in trader.m_items)
                    {
                        if (offer != null && offer.m_prefab != null)
                        {
                            SoldNames.Add(offer.m_prefab.m_itemData.m_shared.m_name);
                        }
                    }
                }
                soldFor = scene;
            }
            return SoldNames.Contains(sharedName);
        }
    }
}
