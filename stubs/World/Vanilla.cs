// Stand-in for the game's own data: the few vanilla items, recipes and pieces the jobs need
// (wood, stone, resin, coal, bronze, the core item "BlackCore", a stackable crafted item and a
// weapon with recipes, the Hammer (crafted, and sold by the trader), a cooked meat, a bronze helmet,
// a trophy and coins (the items the Seeking Table's tabs take their icons from), a chest, a
// workbench and its extension, a hearth, a cooking station with fuel, a cart, a boat, a ward and a
// trader), with their English names. Blank art.
using System.Collections.Generic;
using UnityEngine;

namespace StandIn
{
    public static class Vanilla
    {
        public static readonly Dictionary<string, string> Words = new Dictionary<string, string>
        {
            ["item_wood"] = "Wood", ["item_stone"] = "Stone", ["item_resin"] = "Resin", ["item_coal"] = "Coal",
            ["item_bronze"] = "Bronze", ["item_blackcore"] = "Black Core", ["item_arrow_wood"] = "Wood arrow",
            ["item_sword_bronze"] = "Bronze sword", ["item_hammer"] = "Hammer", ["item_meat_cooked"] = "Cooked meat",
            ["item_helmet_bronze"] = "Bronze helmet", ["item_trophy_deer"] = "Deer trophy", ["item_coins"] = "Coins",
            ["item_wood_description"] = "Logs from a felled tree.", ["item_stone_description"] = "A rough grey rock, good for building.",
            ["item_sword_bronze_description"] = "A sharp blade of bronze.",
            ["piece_chestwood"] = "Wood chest", ["piece_workbench"] = "Workbench", ["piece_workbench_ext1"] = "Chopping block",
            ["piece_hearth"] = "Hearth", ["piece_oven"] = "Stone oven", ["tool_cart"] = "Cart", ["ship_karve"] = "Karve",
            ["piece_guardstone"] = "Ward", ["npc_haldor"] = "Haldor",
        };

        /// <summary>Builds the item prefabs into the database and its recipes.</summary>
        public static void AddItems(ObjectDB db, Transform holder)
        {
            Item(db, holder, "Wood", "$item_wood", ItemDrop.ItemData.ItemType.Material, 50, 2f);
            Item(db, holder, "Stone", "$item_stone", ItemDrop.ItemData.ItemType.Material, 50, 2f);
            Item(db, holder, "Resin", "$item_resin", ItemDrop.ItemData.ItemType.Material, 50, 0.3f);
            Item(db, holder, "Coal", "$item_coal", ItemDrop.ItemData.ItemType.Material, 50, 2f);
            Item(db, holder, "Bronze", "$item_bronze", ItemDrop.ItemData.ItemType.Material, 30, 6f);
            Item(db, holder, "BlackCore", "$item_blackcore", ItemDrop.ItemData.ItemType.Material, 10, 5f);
            ItemDrop arrow = Item(db, holder, "ArrowWood", "$item_arrow_wood", ItemDrop.ItemData.ItemType.Ammo, 100, 0.1f);
            ItemDrop sword = Item(db, holder, "SwordBronze", "$item_sword_bronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 0.8f);
            sword.m_itemData.m_shared.m_maxQuality = 4;
            ItemDrop hammer = Item(db, holder, "Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool, 1, 2f);
            Item(db, holder, "CookedMeat", "$item_meat_cooked", ItemDrop.ItemData.ItemType.Consumable, 20, 1f);
            Item(db, holder, "HelmetBronze", "$item_helmet_bronze", ItemDrop.ItemData.ItemType.Helmet, 1, 2f);
            Item(db, holder, "TrophyDeer", "$item_trophy_deer", ItemDrop.ItemData.ItemType.Trophy, 20, 2f);
            Item(db, holder, "Coins", "$item_coins", ItemDrop.ItemData.ItemType.Misc, 999, 0.01f);
            // Crafted at no station, so no multi-craft bonus spreads the materials.
            Recipe(db, arrow, 20, ("Wood", 8, 0));
            Recipe(db, sword, 1, ("Bronze", 8, 4), ("Wood", 2, 1));
            Recipe(db, hammer, 1, ("Wood", 3, 1), ("Stone", 2, 1));
        }

        private static ItemDrop Item(ObjectDB db, Transform holder, string name, string token, ItemDrop.ItemData.ItemType type, int maxStack, float weight)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(holder, false);
            go.AddComponent<ZNetView>();
            go.AddComponent<Rigidbody>();
            ItemDrop drop = go.AddComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = token;
            shared.m_description = token + "_description";
            shared.m_itemType = type;
            shared.m_maxStackSize = maxStack;
            shared.m_weight = weight;
            shared.m_icons = new[] { Sprite.Create(name + ".png") };
            drop.m_itemData.m_dropPrefab = go;
            db.AddItem(go);
            return drop;
        }

        private static void Recipe(ObjectDB db, ItemDrop item, int amount, params (string Item, int Amount, int PerLevel)[] resources)
        {
            Recipe recipe = new Recipe { name = "Recipe_" + item.name, m_item = item, m_amount = amount };
            List<Piece.Requirement> list = new List<Piece.Requirement>();
            foreach (var res in resources)
                list.Add(new Piece.Requirement { m_resItem = db.GetItemPrefab(res.Item).GetComponent<ItemDrop>(), m_amount = res.Amount, m_amountPerLevel = res.PerLevel, m_recover = true });
            recipe.m_resources = list.ToArray();
            db.m_recipes.Add(recipe);
        }

        /// <summary>Builds the piece prefabs; returns them for the scene.</summary>
        public static List<GameObject> Pieces(ObjectDB db, Transform holder)
        {
            ItemDrop wood = db.GetItemPrefab("Wood").GetComponent<ItemDrop>();
            List<GameObject> made = new List<GameObject>();
            // Pieces made here carry only a name, with no build requirements or crafting station,
            // unlike the game's buildable pieces, which list what they cost.
            GameObject Piece(string name, string token)
            {
                GameObject go = new GameObject(name);
                go.transform.SetParent(holder, false);
                go.AddComponent<ZNetView>();
                go.AddComponent<Piece>().m_name = token;
                go.AddComponent<WearNTear>();
                made.Add(go);
                return go;
            }

            Container chest = Piece("piece_chest_wood", "$piece_chestwood").AddComponent<Container>();
            chest.m_name = "$piece_chestwood";
            chest.m_width = 5;
            chest.m_height = 2;

            Piece("piece_workbench", "$piece_workbench").AddComponent<CraftingStation>().m_name = "$piece_workbench";
            GameObject connection = new GameObject("vfx_ExtensionConnection");
            connection.transform.SetParent(holder, false);
            // The extension gets only a connection prefab and leaves m_craftingStation unset,
            // while the game's extension names the station it extends.
            Piece("piece_workbench_ext1", "$piece_workbench_ext1").AddComponent<StationExtension>().m_connectionPrefab = connection;

            Fireplace hearth = Piece("hearth", "$piece_hearth").AddComponent<Fireplace>();
            hearth.m_name = "$piece_hearth";
            hearth.m_fuelItem = wood;
            hearth.m_maxFuel = 20f;

            CookingStation oven = Piece("piece_oven", "$piece_oven").AddComponent<CookingStation>();
            oven.m_name = "$piece_oven";
            oven.m_fuelItem = wood;
            oven.m_maxFuel = 10f;

            GameObject cart = Piece("Cart", "$tool_cart");
            Vagon vagon = cart.AddComponent<Vagon>();
            Container cartBox = Child(cart, "Container").AddComponent<Container>();
            cartBox.m_name = "$tool_cart";
            cartBox.m_width = 6;
            cartBox.m_height = 3;
            cartBox.m_rootObjectOverride = cart.GetComponent<ZNetView>();
            cartBox.m_wagon = vagon;

            GameObject karve = Piece("Karve", "$ship_karve");
            karve.AddComponent<Ship>();
            Container hold = Child(karve, "piece_chest").AddComponent<Container>();
            hold.m_name = "$ship_karve";
            hold.m_width = 2;
            hold.m_height = 2;
            hold.m_rootObjectOverride = karve.GetComponent<ZNetView>();

            Piece("guard_stone", "$piece_guardstone").AddComponent<PrivateArea>();

            GameObject haldor = new GameObject("Haldor");
            haldor.transform.SetParent(holder, false);
            haldor.AddComponent<ZNetView>();
            Trader trader = haldor.AddComponent<Trader>();
            trader.m_items.Add(new Trader.TradeItem { m_prefab = db.GetItemPrefab("Coal").GetComponent<ItemDrop>(), m_price = 5 });
            trader.m_items.Add(new Trader.TradeItem { m_prefab = db.GetItemPrefab("Hammer").GetComponent<ItemDrop>(), m_price = 20 });
            made.Add(haldor);
            foreach (GameObject item in db.m_items) made.Add(item);
            return made;
        }

        private static GameObject Child(GameObject parent, string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }
    }
}
