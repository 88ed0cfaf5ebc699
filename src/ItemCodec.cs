using System.Collections.Generic;
using UnityEngine;

namespace DvergerAutomation
{
    /// <summary>
    /// Items as bytes, for requests, replies and the grinder's queue. Each item is written as its
    /// drop prefab's name and every field ItemIdentity compares, plus its stack and grid position,
    /// and is rebuilt from that prefab when read.
    /// </summary>
    internal static class ItemCodec
    {
        /// <summary>
        /// A count, then each item. Null items are left out of both.
        /// </summary>
        internal static void Write(ZPackage package, IEnumerable<ItemDrop.ItemData> items)
        {
            List<ItemDrop.ItemData> list = new List<ItemDrop.ItemData>();
            if (items != null)
                foreach (ItemDrop.ItemData item in items)
                    if (item != null) list.Add(item);

            package.Write(list.Count);
            foreach (ItemDrop.ItemData item in list)
            {
                // The shared name is not written: the prefab implies it.
                package.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
                package.Write(item.m_stack);
                package.Write(item.m_quality);
                package.Write(item.m_worldLevel);
                package.Write(item.m_cheated);
                package.Write(item.m_variant);
                package.Write(item.m_crafterID);
                package.Write(item.m_crafterName ?? "");
                package.Write(item.m_durability);
                package.Write(item.m_gridPos.x);
                package.Write(item.m_gridPos.y);
                Dictionary<string, string> data = item.m_customData;
                package.Write(data != null ? data.Count : 0);
                if (data == null) continue;
                foreach (KeyValuePair<string, string> pair in data)
                {
                    package.Write(pair.Key ?? "");
                    package.Write(pair.Value ?? "");
                }
            }
        }

        /// <summary>
        /// The items this game has a prefab for. An item whose prefab is unknown (or read with no
        /// ObjectDB) is skipped and sets known to false; its fields are still read, so the items
        /// after it and whatever follows in the package stay aligned.
        /// </summary>
        internal static List<ItemDrop.ItemData> Read(ZPackage package, out bool known)
        {
            known = true;
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
            int count = package.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string prefabName = package.ReadString();
                int stack = package.ReadInt();
                int quality = package.ReadInt();
                int worldLevel = package.ReadInt();
                bool cheated = package.ReadBool();
                int variant = package.ReadInt();
                long crafterId = package.ReadLong();
                string crafterName = package.ReadString();
                float durability = package.ReadFloat();
                int x = package.ReadInt();
                int y = package.ReadInt();
                int dataCount = package.ReadInt();
                Dictionary<string, string> data = new Dictionary<string, string>();
                for (int j = 0; j < dataCount; j++)
                {
                    string key = package.ReadString();
                    data[key] = package.ReadString();
                }

                GameObject prefab = ObjectDB.instance != null && !string.IsNullOrEmpty(prefabName)
                    ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData == null)
                {
                    known = false;
                    continue;
                }

                // The prefab's template gives the shared data; the written fields override the rest.
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_stack = stack;
                item.m_quality = quality;
                item.m_worldLevel = worldLevel;
                item.m_cheated = cheated;
                item.m_variant = variant;
                item.m_crafterID = crafterId;
                item.m_crafterName = crafterName;
                item.m_durability = durability;
                item.m_gridPos = new Vector2i(x, y);
                item.m_customData = data;
                item.m_equipped = false;
                item.m_dropPrefab = prefab;
                items.Add(item);
            }
            return items;
        }
    }
}
