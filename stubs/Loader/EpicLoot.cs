// Stand-in for Epic Loot's API: only the members the mod calls. Epic Loot is loaded only when the
// loader holds a plug-in under LoaderGuid: the stand-in loader holds EpicLootPlugin when the example
// host is started with the argument epicloot, and none otherwise. A magic item is an
// item whose custom data has "EpicLoot.Magic" = "Display name|effect,effect"; its enchanting
// cost is "EpicLoot.Cost" = "Item:amount,Item:amount".
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;

namespace EpicLootAPI
{
    /// <summary>Epic Loot as the stand-in loader holds it: a plug-in under its GUID and nothing more.</summary>
    [BepInPlugin(EpicLoot.LoaderGuid, "Epic Loot", "0.0.0")]
    public class EpicLootPlugin : BaseUnityPlugin { }

    public class ItemAmount
    {
        public string Item = "";
        public int Amount;
    }

    public class MagicItemEffect
    {
        public string EffectType = "";
    }

    public class SocketedEffect
    {
        public MagicItemEffect Effect;
    }

    public class MagicItem
    {
        public string DisplayName = "";
        public List<MagicItemEffect> Effects = new List<MagicItemEffect>();
        public List<SocketedEffect> Sockets = new List<SocketedEffect>();
    }

    public class MagicItemEffectDefinition
    {
        public string DisplayText = "";
        public static MagicItemEffectDefinition Copy(string effectType)
            => EpicLoot.IsLoaded() ? new MagicItemEffectDefinition { DisplayText = effectType } : null;
    }

    public static class EpicLoot
    {
        public const string LoaderGuid = "EpicLoot";
        public const string MagicKey = "EpicLoot.Magic";
        public const string CostKey = "EpicLoot.Cost";
        private static readonly HashSet<string> Endpoints = new HashSet<string> { "GetMagicItemJson", "GetMagicItemEffectDefinition" };

        public static bool IsLoaded() => Chainloader.PluginInfos.ContainsKey(LoaderGuid);
        public static bool HasEndpoint(string name) => IsLoaded() && Endpoints.Contains(name);
        public static bool IsMagic(ItemDrop.ItemData item) => IsLoaded() && item != null && item.m_customData.ContainsKey(MagicKey);
        public static bool IsUnidentified(ItemDrop.ItemData item) => false;
        public static bool IsProtected(ItemDrop.ItemData item) => false;

        public static MagicItem GetMagicItem(ItemDrop.ItemData item)
        {
            if (!IsMagic(item)) return null;
            string[] parts = item.m_customData[MagicKey].Split('|');
            MagicItem magic = new MagicItem { DisplayName = parts[0] };
            if (parts.Length > 1)
                foreach (string effect in parts[1].Split(','))
                    if (effect.Trim().Length > 0) magic.Effects.Add(new MagicItemEffect { EffectType = effect.Trim() });
            return magic;
        }

        public static string GetDisplayName(ItemDrop.ItemData item) => GetMagicItem(item)?.DisplayName;

        public static List<ItemAmount> GetEnchantCost(ItemDrop.ItemData item)
        {
            List<ItemAmount> cost = new List<ItemAmount>();
            if (!IsMagic(item) || !item.m_customData.TryGetValue(CostKey, out string text)) return cost;
            foreach (string part in text.Split(','))
            {
                string[] pair = part.Split(':');
                if (pair.Length == 2 && int.TryParse(pair[1], out int amount)) cost.Add(new ItemAmount { Item = pair[0].Trim(), Amount = amount });
            }
            return cost;
        }
    }
}
