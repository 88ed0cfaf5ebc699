/*
 * Keeps per-chest flags, stored as an int in the chest's ZDO, that take the chest out of the
 * sorter or seeker scheme. Read masks the stored value to the known bits. Request sends a change
 * through StorageRpc. Set runs where that RPC is handled: it replaces the requested bits, writes
 * the result and has StorageRegistry recount the flags. A reply that is not Ok and not late shows
 * a centre message to the local player.
 */
using UnityEngine;

namespace DvergerAutomation
{
    /// A chest that several schemes would otherwise claim.
    internal static class StorageExclusion
    {
        [System.Flags]
        internal enum Use : byte
        {
            None = 0,
            Sorter = 1 << 0,
            Seeker = 1 << 1,
        }

        /// <summary>
        /// Bits outside Sorter and Seeker are masked off both when reading and when setting.
        /// </summary>
        private const Use Known = Use.Sorter | Use.Seeker;

        private static readonly int Key = StringExtensionMethods.GetStableHashCode("DA_StorageExcluded");

        internal static Use Read(ZNetView nview)
        {
            if (nview == null || !nview.IsValid()) return Use.None;
            return (Use)(nview.GetZDO().GetInt(Key, 0) & (int)Known);
        }

        internal static bool Excludes(Container container, Use use)
            => container != null && (Read(container.m_nview) & use) != 0;

        internal static void Register()
        {
            StorageRpc.Register(StorageRpc.Op.SetExclusion, Set);
        }

        internal static void Request(Container container, Use use, bool excluded)
        {
            StorageRpc.Send(container, StorageRpc.Op.SetExclusion,
                args => { args.Write((byte)use); args.Write(excluded); },
                (StorageRpc.Status status, ZPackage reply, bool late) =>
                {
                    if (late || status == StorageRpc.Status.Ok) return;
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$DA_exclude_failed");
                }, true);
        }

        private static StorageRpc.Status Set(Container container, ZPackage args, ZPackage reply)
        {
            Use use = (Use)args.ReadByte() & Known;
            bool excluded = args.ReadBool();
            ZDO zdo = container.m_nview.GetZDO();
            // Only the requested bits change; for example, stored Sorter|Seeker with use Seeker
            // and excluded false becomes Sorter.
            Use value = Read(container.m_nview) & ~use;
            if (excluded) value |= use;
            zdo.Set(Key, (int)value);
            StorageRegistry.CheckExclusions(container);
            return StorageRpc.Status.Ok;
        }
    }
}
