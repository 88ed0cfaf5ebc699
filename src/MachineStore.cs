/*
 * Prepares the storage Container on a machine prefab. It finds the Container at a path, falling
 * back to any child, then applies shared settings and sizes it from a rows config entry. The width
 * is fixed at eight columns. The height is clamped to the given bounds but never drops below the
 * row of an item already stored. A change to the config resizes the prefab and every registered
 * store of the same kind that is not in use.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace DvergerAutomation
{
    /// <summary>One store setup shared by all of them.</summary>
    internal static class MachineStore
    {
        internal const int Width = 8;

        internal static void Setup(GameObject prefab, string path, string nameToken,
             ConfigEntry<int> rows, int minRows, int maxRows, StorageRegistry.Kind kind)
        {
            if (prefab == null)
            {
                Logger.LogWarning(nameToken + ": its prefab is missing from the asset bundle; it will not work.");
                return;
            }
            // A null path means the Container sits on the prefab root.
            Transform at = path != null ? prefab.transform.Find(path) : prefab.transform;
            Container box = at != null ? at.GetComponent<Container>() : null;
            if (box == null) box = prefab.GetComponentInChildren<Container>(true);   // fall back if the layout changed
            if (box == null)
            {
                Logger.LogWarning(nameToken + ": no Container at '" + path + "' on " + prefab.name + "; it will not work.");
                return;
            }

            ZNetView root = prefab.GetComponent<ZNetView>();              // used only when the box has no view of its own
            // When the container's own object has a ZNetView, null is passed and Finish leaves
            // m_rootObjectOverride untouched.
            Finish(box, box.GetComponent<ZNetView>() == null ? root : null, nameToken);
            ApplySize(box, rows.Value, minRows, maxRows);
            // The handler captures this box and these bounds, so each Setup call adds its own
            // handler.
            rows.SettingChanged += delegate
            {
                ApplySize(box, rows.Value, minRows, maxRows);
                Scratch.Clear();
                StorageRegistry.OfKind(kind, Scratch);
                // Stores in use are skipped and keep their old size until a later change.
                foreach (Container other in Scratch) if (!other.IsInUse()) ApplySize(other, rows.Value, minRows, maxRows);
                Scratch.Clear();
            };
        }

        internal static void Finish(Container box, ZNetView rootOverride, string nameToken)
        {
            if (rootOverride != null) box.m_rootObjectOverride = rootOverride;
            box.m_name = nameToken;
            box.m_checkGuardStone = true;
            box.m_privacy = Container.PrivacySetting.Public;
            box.m_autoDestroyEmpty = false;
            box.m_discoverStat = PlayerStatType.ContainersInspected;
        }

        internal static void ApplySize(Container box, int rows, int minRows, int maxRows)
        {
            box.m_width = Width;
            // For example, rows 12 with bounds 2 to 6 gives a height of 6.
            box.m_height = Mathf.Clamp(rows, minRows, maxRows);
            Inventory inventory = box.GetInventory();
            if (inventory == null) return;
            int height = box.m_height;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())             // keep anything already stored
                if (item != null) height = Mathf.Max(height, item.m_gridPos.y + 1);
            inventory.m_width = Width;
            inventory.SetHeight(height);
        }

        /// <summary>
        /// Reused for the kind lookup and cleared before and after, so it holds no Container
        /// between changes.
        /// </summary>
        static readonly System.Collections.Generic.List<Container> Scratch = new System.Collections.Generic.List<Container>();
    }
}
