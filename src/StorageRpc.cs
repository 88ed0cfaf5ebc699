using System;
using System.Collections.Generic;
using UnityEngine;

namespace DvergerAutomation
{
    /// <summary>
    /// Requests to a storage's owner and their replies. Only the owner of a storage changes its
    /// inventory: a request for a storage owned here runs at once, any other goes to the owner as
    /// one routed RPC and comes back as another.
    /// </summary>
    internal static class StorageRpc
    {
        /// <summary>What a request asks the owner to do. Sent as one byte.</summary>
        internal enum Op : byte { TakeExact, SetExclusion }

        /// <summary>How a request ended. Sent as one byte.</summary>
        internal enum Status : byte
        {
            Ok,
            /// <summary>Some, but not all, of what was asked for was done.</summary>
            Partial,
            /// <summary>The storage, or what was asked for in it, is not there.</summary>
            NotFound,
            /// <summary>The peer asked no longer owns the storage.</summary>
            NotOwner,
            /// <summary>The storage no longer holds what the request described.</summary>
            Changed,
            /// <summary>No reply came in time.</summary>
            Lost,
            /// <summary>The requester may not use the storage, or the owner does not know the op.</summary>
            Refused,
        }

        private const string RequestRpc = "DA_StorageRequest";
        private const string ReplyRpc = "DA_StorageReply";

        /// <summary>
        /// A request with no reply after this many seconds is reported Lost.
        /// </summary>
        private const float TimeoutSeconds = 5f;
        /// <summary>
        /// How long a Lost request that wants late replies is still kept after it was reported.
        /// </summary>
        private const float LateSeconds = 60f;

        private sealed class Pending
        {
            internal Action<Status, ZPackage, bool> Done;
            internal bool DeliverLate;
            internal float SentAt;
            /// <summary>Set once Lost was reported; a reply after that is a late one.</summary>
            internal bool Lost;
        }

        private static readonly Dictionary<Op, Func<Container, ZPackage, ZPackage, Status>> Handlers
            = new Dictionary<Op, Func<Container, ZPackage, ZPackage, Status>>();
        private static readonly Dictionary<int, Pending> Waiting = new Dictionary<int, Pending>();
        private static readonly List<int> Scratch = new List<int>();
        private static int nextId;

        internal static void RegisterRpc(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>(RequestRpc, OnRequest);
            rpc.Register<ZPackage>(ReplyRpc, OnReply);
            // A new RPC instance is a new session: replies to the old one's requests never come.
            Waiting.Clear();
        }

        /// <summary>
        /// The handler runs on the owner with the request's arguments and a package to write its
        /// reply into. A second registration of the same op replaces the first.
        /// </summary>
        internal static void Register(Op op, Func<Container, ZPackage, ZPackage, Status> handler)
        {
            Handlers[op] = handler;
        }

        /// <summary>
        /// Asks the owner of the storage to run the op. done gets the status and the reply (null
        /// when there is none) exactly once with late = false; with deliverLate set, a reply that
        /// comes after Lost was reported is handed to done again with late = true.
        /// </summary>
        internal static void Send(Container container, Op op, Action<ZPackage> writeArgs,
            Action<Status, ZPackage, bool> done, bool deliverLate)
        {
            ZNetView view = container != null ? container.m_nview : null;
            if (view == null || !view.IsValid())
            {
                Finish(done, Status.NotFound, null, false);
                return;
            }

            ZPackage args = new ZPackage();
            if (writeArgs != null) writeArgs(args);

            ZDO zdo = view.GetZDO();
            // A storage nobody owns is claimed and served here: a request to owner 0 would go to
            // everybody.
            if (zdo.GetOwner() == 0) view.ClaimOwnership();

            if (view.IsOwner())
            {
                long me = StorageScan.LocalPlayerId();
                ZPackage reply = new ZPackage();
                Status status;
                if (!StorageScan.IsAccessible(container, me)) status = Status.Refused;
                else status = Run(container, op, new ZPackage(args.GetArray()), reply);
                // The reply is handed over from its start, as it would arrive from another peer.
                Finish(done, status, new ZPackage(reply.GetArray()), false);
                return;
            }

            if (ZRoutedRpc.instance == null)
            {
                Finish(done, Status.Lost, null, false);
                return;
            }

            int id = ++nextId;
            Waiting[id] = new Pending { Done = done, DeliverLate = deliverLate, SentAt = Time.time };

            ZPackage request = new ZPackage();
            request.Write(id);
            request.Write(zdo.m_uid);
            request.Write((byte)op);
            request.Write(StorageScan.LocalPlayerId());
            request.Write(args);
            ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), RequestRpc, request);
        }

        /// <summary>
        /// Reports Lost for requests past their time, and forgets those past the late window.
        /// </summary>
        internal static void Tick()
        {
            if (Waiting.Count == 0) return;
            float now = Time.time;
            // The ids are copied first: a done callback may send a new request.
            Scratch.Clear();
            Scratch.AddRange(Waiting.Keys);
            foreach (int id in Scratch)
            {
                if (!Waiting.TryGetValue(id, out Pending pending)) continue;
                float age = now - pending.SentAt;
                if (pending.Lost)
                {
                    if (age > TimeoutSeconds + LateSeconds) Waiting.Remove(id);
                    continue;
                }
                if (age <= TimeoutSeconds) continue;
                pending.Lost = true;
                // A request that takes no late reply has nothing left to wait for.
                if (!pending.DeliverLate) Waiting.Remove(id);
                Finish(pending.Done, Status.Lost, null, false);
            }
            Scratch.Clear();
        }

        /// <summary>
        /// On the owner: [request id, storage id, op, requester's player id, args].
        /// </summary>
        private static void OnRequest(long sender, ZPackage request)
        {
            try
            {
                int id = request.ReadInt();
                ZDOID storageId = request.ReadZDOID();
                Op op = (Op)request.ReadByte();
                long requester = request.ReadLong();
                ZPackage args = request.ReadPackage();

                ZPackage reply = new ZPackage();
                Status status = Serve(storageId, op, requester, args, reply);

                ZPackage answer = new ZPackage();
                answer.Write(id);
                answer.Write((byte)status);
                answer.Write(reply);
                if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, ReplyRpc, answer);
            }
            catch (Exception e)
            {
                // Logged here and not thrown back into RPC dispatch; the requester sees Lost.
                Logger.LogError("[Storage] serving a storage request from " + sender + " failed: " + e);
            }
        }

        private static Status Serve(ZDOID storageId, Op op, long requester, ZPackage args, ZPackage reply)
        {
            Container container = StorageScan.FindStorage(storageId);
            if (container == null) return Status.NotFound;
            // Ownership may have moved while the request travelled; only the owner may change it.
            ZNetView view = container.m_nview;
            if (view == null || !view.IsValid() || !view.IsOwner()) return Status.NotOwner;
            // Access is checked for the player who asked, not for the one serving.
            if (!StorageScan.IsAccessible(container, requester)) return Status.Refused;
            return Run(container, op, args, reply);
        }

        /// <summary>
        /// Brings the inventory up to date and runs the op's handler. An unknown op, or a handler
        /// that throws, is Refused.
        /// </summary>
        private static Status Run(Container container, Op op, ZPackage args, ZPackage reply)
        {
            if (!Handlers.TryGetValue(op, out Func<Container, ZPackage, ZPackage, Status> handler) || handler == null)
                return Status.Refused;
            try
            {
                StorageOwnership.Sync(container);
                return handler(container, args, reply);
            }
            catch (Exception e)
            {
                Logger.LogError("[Storage] " + op + " on " + container.name + " failed: " + e);
                return Status.Refused;
            }
        }

        /// <summary>
        /// At the requester: [request id, status, reply]. A reply to a request already reported
        /// Lost reaches done only when the request asked for late replies.
        /// </summary>
        private static void OnReply(long sender, ZPackage answer)
        {
            try
            {
                int id = answer.ReadInt();
                Status status = (Status)answer.ReadByte();
                ZPackage reply = answer.ReadPackage();

                // Unknown ids are replies to a forgotten or earlier session's request.
                if (!Waiting.TryGetValue(id, out Pending pending)) return;
                Waiting.Remove(id);
                if (pending.Lost && !pending.DeliverLate) return;
                Finish(pending.Done, status, reply, pending.Lost);
            }
            catch (Exception e)
            {
                Logger.LogError("[Storage] reading a storage reply from " + sender + " failed: " + e);
            }
        }

        private static void Finish(Action<Status, ZPackage, bool> done, Status status, ZPackage reply, bool late)
        {
            if (done == null) return;
            try { done(status, reply, late); }
            catch (Exception e)
            {
                // A failing callback is logged and does not escape into the RPC or the frame.
                Logger.LogError("[Storage] handling a storage reply (" + status + ") failed: " + e);
            }
        }
    }
}
