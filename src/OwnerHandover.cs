/*
 * Moves ownership of a networked object to the peer that wants to work it. Ask sends a routed RPC
 * to the current owner, or claims the object outright if it has no owner. Repeat requests for each
 * object are limited by an interval that doubles up to maxInterval. OnRequest runs on the owner:
 * unless keepHere says the object stays, it sends the ZDO to the asker and makes the asker the
 * owner. Register binds the RPC handler.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DvergerAutomation
{
    /// Asks the owner of an object to hand it over, and hands over what others ask for.
    sealed class OwnerHandover
    {
        /// <summary>
        /// The first wait between requests for an object, and the floor for maxInterval.
        /// </summary>
        const float MinInterval = 2f;
        /// <summary>
        /// A record not asked about for longer than this starts over at MinInterval, as does one
        /// whose owner changed.
        /// </summary>
        const float ResetSeconds = 10f;

        readonly string rpcName;
        readonly string tag;
        readonly System.Func<GameObject, bool> keepHere;
        readonly float maxInterval;

        readonly Dictionary<ZDOID, Asked> asked = new Dictionary<ZDOID, Asked>();
        readonly List<ZDOID> pruneScratch = new List<ZDOID>();

        internal OwnerHandover(string rpcName, string tag, System.Func<GameObject, bool> keepHere, float maxInterval)
        {
            this.rpcName = rpcName; this.tag = tag; this.keepHere = keepHere;
            // This floor keeps the cap from ever being below the starting interval.
            this.maxInterval = Mathf.Max(MinInterval, maxInterval);
        }

        internal void Register(ZRoutedRpc rpc)
        {
            rpc.Register<ZDOID>(rpcName, OnRequest);
            // Registering also drops every earlier asking record.
            asked.Clear();
        }

        internal void Ask(ZNetView view)
        {
            if (view == null || !view.IsValid()) return;
            ZDO zdo = view.GetZDO();
            long owner = zdo.GetOwner();
            // An unowned object is claimed here without any request.
            if (owner == 0) { view.ClaimOwnership(); return; }

            float now = Time.time;
            if (!asked.TryGetValue(zdo.m_uid, out Asked record) || record.Owner != owner || now - record.Seen > ResetSeconds)
            {
                // A fresh record allows a send at once.
                asked[zdo.m_uid] = record = new Asked { Owner = owner, Next = now, Interval = MinInterval };
                Prune(now);
            }
            record.Seen = now;
            if (now < record.Next) return;
            record.Next = now + record.Interval;
            // Trace with a maxInterval of 10: sends go out at 0, 2, 6 and 14, and after that every
            // 10 seconds.
            record.Interval = Mathf.Min(record.Interval * 2f, maxInterval);
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, rpcName, zdo.m_uid);
        }

        void Prune(float now)
        {
            // Pruning starts only at 128 records and runs only when a record is created. It
            // removes records not asked about for over ResetSeconds.
            if (asked.Count < 128) return;
            pruneScratch.Clear();
            foreach (KeyValuePair<ZDOID, Asked> item in asked)
                if (now - item.Value.Seen > ResetSeconds) pruneScratch.Add(item.Key);
            foreach (ZDOID id in pruneScratch) asked.Remove(id);
            pruneScratch.Clear();
        }

        void OnRequest(long sender, ZDOID id)
        {
            try
            {
                if (ZDOMan.instance == null || ZNetScene.instance == null) return;
                // Requests sent by this same session are ignored.
                if (sender == ZDOMan.GetSessionID()) return;
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null || !zdo.IsOwner()) return;
                GameObject prefab = ZNetScene.instance.FindInstance(id);
                // When keepHere returns true, this peer keeps ownership.
                if (prefab == null || keepHere(prefab))
                {
                    if (prefab != null && ValConfig.EnableDebugMode.Value)
                        Logger.LogInfo("[" + tag + "] kept " + prefab.name + ": it is worked here too.");
                    return;
                }
                // The asker receives the current ZDO before it becomes the owner.
                ZDOMan.instance.ForceSendZDO(sender, id);
                zdo.SetOwner(sender);
                if (ValConfig.EnableDebugMode.Value) Logger.LogInfo(
                    string.Format("[{0}] handed {1} to {2}.", tag, prefab.name, sender));
            }
            catch (System.Exception e)
            {
                // Failures are logged with the tag and id and are not rethrown.
                Logger.LogError(string.Format("[{0}] handing over {1} failed: {2}", tag, id, e));
            }
        }

        /// <summary>
        /// Owner is the owner the record was made for. Seen is the time of the last Ask. Next is
        /// the earliest time a new request may go out. Interval is the wait set after that request.
        /// </summary>
        sealed class Asked { internal long Owner; internal float Seen; internal float Next; internal float Interval; }
    }
}
