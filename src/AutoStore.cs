using System;
using System.Collections.Generic;

namespace DvergerAutomation
{
    /// <summary>
    /// Sizes the deposit chests of live Autosorters from the rows setting, and resizes them when
    /// it changes.
    /// </summary>
    internal static class AutoStore
    {
        private static readonly HashSet<Container> Boxes = new HashSet<Container>();
        private static readonly List<Container> Scratch = new List<Container>();
        private static bool hooked;

        /// <summary>
        /// 8 wide, rows from the setting within its range, never below an occupied row.
        /// </summary>
        internal static void ApplySize(Container box)
        {
            if (box == null) return;
            Resize(box);
            Boxes.Add(box);
            // The setting is hooked once, the first time any box is sized.
            if (hooked) return;
            hooked = true;
            ValConfig.AutosorterRows.SettingChanged += OnRowsChanged;
        }

        internal static void HubDisabled(AutomationHub hub)
        {
            if (ReferenceEquals(hub, null)) return;
            // Removal is by reference, so a box already destroyed is still let go of.
            Boxes.Remove(hub.DepositBox);
        }

        private static void Resize(Container box)
        {
            MachineStore.ApplySize(box, ValConfig.AutosorterRows.Value, ValConfig.MinDepositRows, ValConfig.MaxDepositRows);
        }

        private static void OnRowsChanged(object sender, EventArgs e)
        {
            // Copied first, so destroyed boxes can be dropped from the set during the walk.
            Scratch.Clear();
            Scratch.AddRange(Boxes);
            foreach (Container box in Scratch)
            {
                if (box == null) { Boxes.Remove(box); continue; }
                // A box someone has open is left alone; it takes the new size when next sized.
                if (box.IsInUse()) continue;
                Resize(box);
            }
            Scratch.Clear();
        }
    }
}
