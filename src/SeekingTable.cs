/*
 * Gives the placed table its hover text, use action and on/off visuals, and draws the retrieval
 * beam on every client. Its reach and whether it is awake come from config values plus the core
 * count of a CoreSockets component on the same object. A change of cores refreshes the visuals and
 * asks the index to rescan. ShowRetrieval sends the beam RPC, and RPC_Beam plays it on each client
 * that has beams turned on.
 */
using UnityEngine;

namespace DvergerAutomation
{
    /// <summary>
    /// The placed part: lets a player at it see the containers around it
    /// and take items out of them.
    /// </summary>
    public class SeekingTable : MonoBehaviour, Hoverable, Interactable
    {
        public Transform OrbPoint;
        public GameObject EnabledVisuals;

        /// <summary>
        /// Plays the retrieval beam on every client.
        /// </summary>
        private const string BeamRpc = "DA_SeekBeam";

        private const string NameToken = "$DA_seek_name";

        /// <summary>
        /// Both are set in Awake and may be null; without sockets, CoreCount and SlotCount report
        /// 0.
        /// </summary>
        private ZNetView nview;
        private CoreSockets sockets;

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            sockets = GetComponent<CoreSockets>();

            if (sockets != null)
            {
                sockets.SetHoverName(NameToken);
                sockets.StatusLine = StatusLine;
                sockets.Changed += OnCoresChanged;
            }

            // The beam handler is registered only when the view has a ZDO.
            if (nview != null && nview.GetZDO() != null)
            {
                nview.Register<Vector3>(BeamRpc, RPC_Beam);
            }

            // Refreshed every 4 seconds after a 1-second delay, so changes to the config values
            // behind IsAwake show up without a core change.
            InvokeRepeating(nameof(UpdateVisuals), 1f, 4f);
        }

        private void OnDestroy()
        {
            // Unsubscribing keeps the sockets component from calling into a destroyed table.
            if (sockets != null) sockets.Changed -= OnCoresChanged;
        }

        internal int CoreCount { get { return sockets == null ? 0 : sockets.Count; } }
        internal int SlotCount { get { return sockets == null ? 0 : sockets.SlotCount; } }

        /// <summary>
        /// How far outward this table reaches right now.
        /// </summary>
        internal float EffectiveRadius
        {
            get
            {
                // For example, a base radius of 20 with 3 cores at 5 per core gives 35.
                return ValConfig.SeekRadius.Value
                    + CoreCount * ValConfig.SeekRangePerCore.Value;
            }
        }

        /// <summary>
        /// Whether it is currently reaching anything.
        /// </summary>
        internal bool IsAwake
        {
            get
            {
                // Cores matter only when SeekRequireCores is on; otherwise SeekEnabled alone
                // decides.
                return ValConfig.SeekEnabled.Value
                    && (!ValConfig.SeekRequireCores.Value || CoreCount > 0);
            }
        }

        internal bool IsLive
        {
            get
            {
                return nview != null && nview.IsValid();
            }
        }

        internal Vector3 BeamOrigin
        {
            get
            {
                // Without an OrbPoint, the beam starts 1.9 units above the table's base.
                if (OrbPoint == null) return transform.position + Vector3.up * 1.9f;
                return OrbPoint.position;
            }
        }

        private void OnCoresChanged()
        {
            UpdateVisuals();
            SeekingIndex.RescanSoon(this);
        }

        private void UpdateVisuals()
        {
            if (!IsLive) return;

            if (EnabledVisuals != null && EnabledVisuals.activeSelf != IsAwake)
            {
                EnabledVisuals.SetActive(IsAwake);
            }
        }

        public string GetHoverText()
        {
            if (!IsLive) return "";

            string text = StatusLine();

            // A player without access to this spot gets the no-access line instead of the use
            // prompt.
            if (!StorageScan.Permits(transform.position, StorageScan.LocalPlayerId()))
            {
                return Localization.instance.Localize(text + "\n$piece_noaccess");
            }

            text += IsAwake
                ? "\n[<color=yellow><b>$KEY_Use</b></color>] $DA_seek_use"
                : "\n$DA_seek_dormant";

            return Localization.instance.Localize(text);
        }

        public string GetHoverName()
        {
            return Localization.instance.Localize(NameToken);
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold) return false;
            if (!IsLive) return false;

            // The panel is local state: only the local player opens it.
            Player player = user as Player;
            // Only the local player opens the panel.
            if (player == null || player != Player.m_localPlayer) return false;

            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;

            if (!IsAwake)
            {
                // Tells a table disabled in config apart from one that is dormant for lack of
                // cores.
                player.Message(MessageHud.MessageType.Center,
                    ValConfig.SeekEnabled.Value ? "$DA_seek_dormant" : "$DA_seek_disabled");
                return false;
            }

            SeekingTablePanel.Open(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        private string StatusLine()
        {
            // The radius is rounded to a whole number for display.
            return Localization.instance.Localize("$DA_seek_status",
                CoreCount.ToString(), SlotCount.ToString(), Mathf.RoundToInt(EffectiveRadius).ToString());
        }

        /// <summary>
        /// Draws a beam from the table to where an item was just taken,
        /// for everyone.
        /// </summary>
        internal void ShowRetrieval(Vector3 target)
        {
            if (!IsLive) return;
            // Sent to everybody, this client included; the beam itself is drawn only in RPC_Beam.
            nview.InvokeRPC(ZNetView.Everybody, BeamRpc, target);
        }

        private void RPC_Beam(long sender, Vector3 target)
        {
            // Each client follows its own config, and a client without a local player draws
            // nothing.
            if (!ValConfig.SeekShowBeam.Value || Player.m_localPlayer == null) return;
            RetrievalBeam.Play(BeamOrigin, target, ValConfig.SeekBeamSeconds.Value);
        }
    }
}
