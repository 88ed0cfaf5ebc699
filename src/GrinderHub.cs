using System;
using System.Collections.Generic;
using UnityEngine;

namespace DvergerAutomation
{
  /// <summary>
  /// The Grinding Machine's core. Fed by its hopper at the side; pulls the hopper when the player
  /// uses the lever; grinds in timed batches; commits a finished batch only when the machine's box
  /// can take every output, and otherwise waits with the batch still banked.
  ///
  /// Yield and speed come from config: a base yield plus a bonus per core, and a speed bonus per core.
  /// A batch takes SecondsPerItem at 1x speed.
  /// </summary>
  public class GrinderHub : MonoBehaviour
  {
    internal const string NameToken = "$DA_grinder_name";
    private static readonly int PullKey = "DA_grinder_pull".GetStableHashCode();
    private static readonly int ProgressKey = "DA_grinder_p".GetStableHashCode();
    private static readonly int TimeKey = "DA_grinder_t".GetStableHashCode();
    private static readonly int SpeedKey = "DA_grinder_s".GetStableHashCode();
    private static readonly int StateKey = "DA_grinder_state".GetStableHashCode();

    /// <summary>
    /// Every enabled hub on this machine.
    /// </summary>
    internal static readonly List<GrinderHub> All = new List<GrinderHub>();

    // Where the machine's hopper sits; the hopper is found and spawned at this point.
    public Transform FeedPoint;
    public Switch Lever;
    public Transform LeverArm;

    /// <summary>
    /// The lever rests at LeverIdleAngle and swings to LeverRunAngle around LeverAxis while the
    /// machine is busy.
    /// </summary>
    public Vector3 LeverAxis = Vector3.right;
    public float LeverIdleAngle = -30f;
    public float LeverRunAngle = 110f;
    private const float LeverSwing = 300f;

    private ZNetView nview;
    private CoreSockets sockets;
    private GrinderFeed feed;

    /// <summary>The machine's own output box.</summary>
    internal Container Store { get; private set; }

    internal bool IsLive =>
      this.nview != null && this.nview.IsValid();

    //===================================================================
    // Lifecycle
    //===================================================================

    private void Awake()
    {
      this.nview = this.GetComponent<ZNetView>();
      this.Store = this.GetComponentInChildren<Container>(true);
      this.sockets = this.GetComponent<CoreSockets>();
      if (this.sockets != null)
      {
        this.sockets.SetHoverName(NameToken);
        this.sockets.StatusLine = this.CoreStatus;
        this.sockets.Changed += this.OnCoresChanged;
      }
      if (this.Lever != null)
      {
        this.Lever.m_onUse = this.OnLeverUsed;
        this.Lever.m_onHover = this.LeverHover;
        this.Lever.m_name = NameToken;
      }
      if (this.LeverArm != null)
      {
        this.leverRest = this.LeverArm.localRotation;
        this.leverAngle = this.LeverIdleAngle;
        this.LeverArm.localRotation = this.leverRest * Quaternion.AngleAxis(this.leverAngle, this.LeverAxis);
      }
      // Without a ZDO, the machine registers no RPCs and never ticks. Only the local setup above
      // applies.
      if (this.nview == null || this.nview.GetZDO() == null)
        return;

      this.nview.Register(LeverRpc, this.RPC_Lever);
      this.nview.Register<int>(FxRpc, this.RPC_Fx);
      WearNTear wearNTear = this.GetComponent<WearNTear>();
      if (wearNTear != null)
        wearNTear.m_onDestroyed += this.OnDestroyedDropContents;
      this.InvokeRepeating("Tick", 1f, 1f);
      this.InvokeRepeating("UpdateVisuals", 1f, 1f);
      this.nextBubble = Time.time + UnityEngine.Random.Range(1f, 4f);
    }

    private void OnEnable()
    {
      // OnEnable can run more than once, so the hub is added to All only if it is not already
      // there.
      if (!All.Contains(this))
        All.Add(this);
    }

    private void OnDisable()
    {
      All.Remove(this);
    }

    private void OnDestroy()
    {
      if (this.sockets != null)
        this.sockets.Changed -= this.OnCoresChanged;
    }

    /// <summary>
    /// What the machine a chest belongs to is doing right now, or null when the chest is neither
    /// the store nor the hopper of a live Grinder.
    /// </summary>
    internal static string StatusFor(Container container)
    {
      GrinderHub hub;
      switch (StorageRegistry.KindOf(container))
      {
        case StorageRegistry.Kind.GrinderStore:
          hub = StorageRegistry.HolderOf<GrinderHub>(container);
          break;
        case StorageRegistry.Kind.GrinderFeed:
        {
          GrinderFeed hopper = StorageRegistry.HolderOf<GrinderFeed>(container);
          hub = hopper != null ? hopper.Grinder : null;
          break;
        }
        default:
          return null;
      }
      // A hub that is not live reports no status, just like a chest that belongs to no Grinder.
      return hub != null && hub.IsLive ? Localization.instance.Localize(hub.StatusText()) : null;
    }

    //===================================================================
    // Progress in absolute time
    //===================================================================

    /// <summary>
    /// Batch progress in seconds. While working it is anchored: the stored number plus
    /// elapsed time times the stored speed since the anchor, so a reboot resumes mid-grind instead
    /// of losing the batch. A core change re-anchors first and only then moves the speed rate.
    /// </summary>
    private float Progress()
    {
      if (!IsLive)
        return 0f;
      ZDO zdo = this.nview.GetZDO();
      float stored = zdo.GetFloat(ProgressKey, 0f);
      // Outside Working, the stored number is returned frozen. A machine that is waiting, full or
      // disabled banks its progress without adding more.
      if (zdo.GetInt(StateKey, (int)State.Idle) != (int)State.Working || ZNet.instance == null)
        return stored;
      long anchorTicks = zdo.GetLong(TimeKey, 0L);
      // Ticks are 100 ns units, so 10,000,000 make one second. If 30 s have passed since the
      // anchor at speed 1.5, progress gains 45 s.
      double elapsed = (ZNet.instance.GetTime().Ticks - anchorTicks) / 10000000.0;
      // Elapsed time is clamped to between 0 and MaxCatchUpSeconds. If the clock runs backwards,
      // the batch gains nothing rather than losing progress. A long absence adds at most an hour.
      elapsed = Math.Max(0, Math.Min(MaxCatchUpSeconds, elapsed));
      return stored + (float)(elapsed * zdo.GetFloat(SpeedKey, 1f));
    }

    private const double MaxCatchUpSeconds = 3600; // a long-abandoned machine stops counting an hour later

    //===================================================================
    // Core reads
    //===================================================================

    internal int CoreCount => this.sockets != null ? this.sockets.Count : 0;
    internal int SlotCount => this.sockets != null ? this.sockets.SlotCount : 0;

    /// <summary>Fraction of input returned as materials: base yield plus the per-core bonus.</summary>
    internal float Yield =>
      Mathf.Clamp01((ValConfig.GrinderBaseYield.Value + CoreCount * ValConfig.GrinderYieldPerCore.Value) / 100f);

    /// <summary>Speed multiplier: 1 with no cores, plus the per-core bonus.</summary>
    internal float Speed =>
      1f + CoreCount * ValConfig.GrinderSpeedPerCore.Value;

    /// <summary>
    /// Seconds per batch at base speed, clamped to at least one so a zeroed config cannot make the
    /// grinder instant.
    /// </summary>
    private static float SecondsPerItem =>
      Mathf.Max(1f, ValConfig.GrinderSecondsPerItem.Value);

    // Off by config, or by the world key that makes crafting free.
    private static bool Disabled =>
      !ValConfig.GrinderEnabled.Value ||
      (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost));

    /// <summary>
    /// What a disabled machine reads, naming the actual switch that turned it off.
    /// </summary>
    private static string DisabledMessage =>
      ValConfig.GrinderEnabled.Value ? "$DA_grinder_nocraftcost" : "$DA_grinder_disabled";

    //===================================================================
    // The machine's shape: a queue and a driver
    //
    // The synced surface is the count of queue entries and the job state the status messages
    // read. The queue bytes, the remainder map and the progress anchor are owner-side.
    //===================================================================

    private State CurrentState =>
      this.IsLive
        ? (State) this.nview.GetZDO().GetInt(StateKey, (int) State.Idle)
        : State.Idle;

    private int QueuedCount =>
      this.IsLive ? this.nview.GetZDO().GetInt(GrinderQueue.CountKey, 0) : 0;

    private bool PullPending =>
      this.IsLive && this.nview.GetZDO().GetBool(PullKey, false);

    internal enum State
    {
      Idle,      // empty queue
      Working,   // driving the head entry (batches apply back to back within a tick)
      OutputFull, // nowhere for the yield; the driver waits
      Waiting,   // the store is missing or in use
      Disabled,  // switched off by config or world key
      Stuck      // no queued item can be rebuilt here
    }

    //===================================================================
    // The feed: the hopper is its own piece, found by its position at the feed point.
    //===================================================================

    /// <summary>Where the hopper sits and is spawned.</summary>
    internal Vector3 FeedPosition =>
      this.FeedPoint != null ? this.FeedPoint.position : this.transform.position + Vector3.up;

    /// <summary>
    /// The hopper this machine feeds, or null when there is none. Cached, but re-validated on
    /// every read so a reference that outlives its hopper is never handed out.
    /// </summary>
    internal GrinderFeed Feed
    {
      get
      {
        if (this.IsFeedHere(this.feed))
          return this.feed;
        this.feed = null;
        if (!this.IsLive)
          return null;
        foreach (GrinderFeed candidate in GrinderFeed.All)
        {
          if (this.IsFeedHere(candidate))
          {
            this.feed = candidate;
            break;
          }
        }
        return this.feed;
      }
    }

    private bool IsFeedHere(GrinderFeed hopper)
    {
      return hopper != null && hopper.IsLive &&
             GrinderLink.Near(hopper.transform.position, this.FeedPosition);
    }

    /// <summary>
    /// The hopper's box contents, or null while it is not there.
    /// </summary>
    private Inventory FeedInventory()
    {
      GrinderFeed hopper = this.Feed;
      return hopper != null && hopper.Box != null ? hopper.Box.GetInventory() : null;
    }

    private const float FeedGraceSeconds = 10f;
    private const float FeedSurveySeconds = 30f;
    private float nextFeedSurvey;
    private bool warnedNoFeedPrefab;
    private float feedMissingSince = -1f;
    private readonly List<ZDO> feedScratch = new List<ZDO>();

    /// <summary>
    /// Keeps exactly one hopper at the feed point: surveys it now and then, removes extras, and
    /// spawns a new one after the hopper has been missing for a grace period.
    /// </summary>
    private void EnsureFeed()
    {
      // A present hopper is resurveyed only every FeedSurveySeconds. While it is missing, the
      // survey runs every tick.
      if (this.Feed != null && Time.time < this.nextFeedSurvey)
      {
        this.feedMissingSince = -1f;
        return;
      }
      this.nextFeedSurvey = Time.time + FeedSurveySeconds;

      GrinderLink.ZdosAt(this.FeedPosition, GrinderLink.FeedHash, this.feedScratch);
      int found = this.feedScratch.Count;
      if (found > 1)
        this.RemoveExtraFeeds(this.feedScratch);
      this.feedScratch.Clear();
      if (found > 0)
      {
        this.feedMissingSince = -1f;
        return;
      }

      // Zeroing the survey time makes the next tick survey again while the hopper is absent.
      this.nextFeedSurvey = 0f;
      if (this.feedMissingSince < 0f)
        this.feedMissingSince = Time.time;
      // A hopper is spawned only after FeedGraceSeconds of continuous absence, measured from the
      // first tick that found none.
      if (Time.time - this.feedMissingSince < FeedGraceSeconds)
        return;

      GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(GrinderFeed.PrefabName) : null;
      if (prefab == null)
      {
        if (!this.warnedNoFeedPrefab)
        {
          Logger.LogWarning("[Grinder] the DA_GrinderFeed prefab is not registered; the Grinder has no hopper.");
          this.warnedNoFeedPrefab = true;
        }
        return;
      }

      GameObject spawned = UnityEngine.Object.Instantiate(prefab, this.FeedPosition, this.transform.rotation);
      ZNetView spawnedView = spawned.GetComponent<ZNetView>();
      // A spawned object without a ZDO is not a networked piece, so it is destroyed and the spawn
      // is retried later.
      if (spawnedView == null || spawnedView.GetZDO() == null)
      {
        UnityEngine.Object.Destroy(spawned);
        return;
      }
      this.feed = spawned.GetComponent<GrinderFeed>();
      this.feedMissingSince = -1f;
      if (ValConfig.EnableDebugMode.Value)
        Logger.LogInfo("[Grinder] spawned a hopper.");
    }

    /// <summary>
    /// Keeps the fullest of several hoppers and disposes of the rest. Does nothing until every
    /// hopper is loaded and none is in use.
    /// </summary>
    private void RemoveExtraFeeds(List<ZDO> hoppers)
    {
      List<GrinderFeed> loaded = new List<GrinderFeed>();
      foreach (ZDO zdo in hoppers)
      {
        ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        GrinderFeed hopper = view != null ? view.GetComponent<GrinderFeed>() : null;
        // If any hopper is not loaded or is in use, nothing is removed. The next survey tries
        // again, so items are never dropped from a hopper that is only partly known.
        if (hopper == null || hopper.Box == null || hopper.Box.GetInventory() == null)
          return;
        if (StorageOwnership.IsBusy(hopper.Box))
          return;
        loaded.Add(hopper);
      }

      GrinderFeed keep = null;
      foreach (GrinderFeed hopper in loaded)
      {
        // A strict comparison means that on a tie, the first hopper found is kept.
        if (keep == null || hopper.Box.GetInventory().NrOfItems() > keep.Box.GetInventory().NrOfItems())
          keep = hopper;
      }
      foreach (GrinderFeed hopper in loaded)
      {
        if (hopper == keep)
          continue;
        Logger.LogWarning(
          $"[Grinder] found a second hopper on one Grinder; removing it and dropping the {hopper.Box.GetInventory().NrOfItems()} stacks in it.");
        GrinderOps.DisposeFeed(hopper);
      }
      this.feed = keep;
    }

    //===================================================================
    // The lever
    //===================================================================

    private bool OnLeverUsed(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
      // A use with an item in hand is not a lever pull.
      if (item != null)
        return false;
      Player player = user as Player;
      if (player == null || player != Player.m_localPlayer || !this.IsLive)
        return false;
      // Both the access check and the disabled check run before the RPC, so a refused player gets
      // a message and the owner is not asked.
      if (!PrivateArea.CheckAccess(this.transform.position))
        return false;
      if (Disabled)
      {
        player.Message(MessageHud.MessageType.Center, DisabledMessage);
        return false;
      }
      Inventory feedInventory = this.FeedInventory();
      if (feedInventory == null || feedInventory.NrOfItems() == 0)
      {
        player.Message(MessageHud.MessageType.Center, "$DA_grinder_hopper_empty");
        return false;
      }
      if (this.QueuedCount >= ValConfig.GrinderQueueSize.Value)
      {
        player.Message(MessageHud.MessageType.Center, "$DA_grinder_queue_full");
        return false;
      }

      // The pull itself is done by the owner.
      this.nview.InvokeRPC(LeverRpc);
      return true;
    }

    private const string LeverRpc = "DA_GrinderLever";
    private const string FxRpc = "DA_GrinderFx";
    private const int FxProduce = 0;
    private const int FxLever = 1;

    /// <summary>The owner's answer to a pulled lever: raise the pull, play the lever effect on
    /// every client, then load the hopper.</summary>
    private void RPC_Lever(long sender)
    {
      if (!this.IsLive || !this.nview.IsOwner())
        return;

      ZDO zdo = this.nview.GetZDO();
      // The pull is raised before loading. If TryLoad cannot finish now or throws, the owner's
      // tick retries it.
      zdo.Set(PullKey, true);
      this.PlayEffect(FxLever);
      try
      {
        this.TryLoad(zdo);
      }
      catch (Exception ex)
      {
        Logger.LogError($"[Grinder] loading the hopper failed: {ex}");
      }
    }

    private string LeverHover()
    {
      if (!this.IsLive)
        return "";
      string text = NameToken + "\n" + this.StatusText();
      text += StorageScan.Permits(this.transform.position, StorageScan.LocalPlayerId())
        ? "\n[<color=yellow><b>$KEY_Use</b></color>] $DA_grinder_lever_use"
        : "\n$piece_noaccess";
      return Localization.instance.Localize(text);
    }

    /// <summary>
    /// Player-facing state: words for states the player acts on — an output that cannot fit, a
    /// box somebody is using, a hopper the lever could pull — and a busy readout otherwise.
    /// </summary>
    internal string StatusText()
    {
      if (Disabled)
        return DisabledMessage;

      if (this.QueuedCount == 0)
      {
        if (this.PullPending)
          return "$DA_grinder_loading";
        Inventory source = this.FeedInventory();
        return source != null && source.NrOfItems() > 0 ? "$DA_grinder_pull_lever" : "$DA_grinder_idle";
      }

      switch (this.CurrentState)
      {
        case State.OutputFull:
          return "$DA_grinder_output_full";
        case State.Waiting:
          return "$DA_grinder_waiting";
        case State.Stuck:
          return "$DA_grinder_stuck";
        default:
        {
          // Progress is counted in speed-scaled seconds, so the remainder is divided by Speed to
          // give wall-clock seconds. For example, 10 s per item, 4 s banked and speed 1.5 give 6 /
          // 1.5 = 4. The 0.01 floor keeps a zero or negative speed config from dividing by zero.
          string seconds = Mathf.CeilToInt(Mathf.Max(0f, SecondsPerItem - this.Progress()) / Mathf.Max(0.01f, this.Speed)).ToString();
          int count = this.nview.GetZDO().GetInt(GrinderQueue.ItemsKey, 0);
          if (count > 1)
            return Localization.instance.Localize("$DA_grinder_working_many", count.ToString(), seconds);
          string name = this.nview.GetZDO().GetString(GrinderQueue.HeadKey, "");
          return Localization.instance.Localize("$DA_grinder_working", Localization.instance.Localize(name), seconds);
        }
      }
    }

    /// <summary>The core slots' own status line.</summary>
    private string CoreStatus()
    {
      return Localization.instance.Localize("$DA_grinder_cores_status",
        this.CoreCount.ToString(),
        this.SlotCount.ToString(),
        Mathf.RoundToInt(this.Yield * 100f).ToString(),
        Mathf.RoundToInt((this.Speed - 1f) * 100f).ToString());
    }

    /// <summary>
    /// A core changed: re-anchor the progress a batch had banked at the OLD rate, then move the
    /// rate.
    /// </summary>
    private void OnCoresChanged()
    {
      if (this.IsLive && this.nview.IsOwner() && this.CurrentState == State.Working)
        this.Anchor(this.nview.GetZDO(), this.Progress(), State.Working);
      this.UpdateVisuals();
    }

    /// <summary>
    /// Destruction drops the queued input on the ground and disposes of the hopper. Drops are
    /// done by the owner only.
    /// </summary>
    private void OnDestroyedDropContents()
    {
      if (!this.IsLive || !this.nview.IsOwner())
        return;
      Vector3 point = this.FeedPosition;
      foreach (GrinderQueue.Entry entry in this.OwnerQueue(this.nview.GetZDO()))
      {
        ItemDrop.ItemData dropped = GrinderQueue.Decode(entry);
        if (dropped == null)
          Logger.LogWarning(
            $"[Grinder] a queued {entry.Name} could not be rebuilt by this game and was lost with the Grinder.");
        else
          ItemDrop.DropItem(dropped, dropped.m_stack, point + UnityEngine.Random.insideUnitSphere * 0.3f, Quaternion.identity);
      }

      GrinderOps.DisposeFeed(this.Feed);
    }

    //===================================================================
    // Effects: one broadcast RPC carrying the effect kind
    //===================================================================

    public EffectList LeverEffects = new EffectList();
    public Transform[] Spinners = new Transform[0];
    public Vector3[] SpinAxes = new Vector3[0];
    public float[] SpinSpeeds = new float[0];
    public EffectList ProduceEffects = new EffectList();

    /// <summary>Broadcasts an effect to everybody who can see the machine.</summary>
    private void PlayEffect(int kind)
    {
      try
      {
        this.nview.InvokeRPC(ZNetView.Everybody, FxRpc, kind);
      }
      catch (Exception ex)
      {
        Logger.LogWarning($"[Grinder] playing an effect failed: {ex.Message}");
      }
    }

    //===================================================================
    // Visuals, read from the synced ZDO on every client
    //===================================================================

    /// <summary>Children shown while the machine is working.</summary>
    public GameObject WorkingVisuals;

    private bool working;

    /// <summary>The lava bubble. Cosmetic only.</summary>
    public ParticleSystem LavaBubble;
    /// <summary>When the next bubble burst may play.</summary>
    private float nextBubble;

    /// <summary>Bursts play only for a local player within this range.</summary>
    private const float BubbleRange = 60f;

    /// <summary>
    /// Shows the working visuals while the machine is running.
    /// </summary>
    private void UpdateVisuals()
    {
      if (!this.IsLive) return;
      // This flag also drives the spinners in Update.
      this.working = this.CurrentState == State.Working && this.QueuedCount > 0 && !Disabled;
      if (this.WorkingVisuals != null && this.WorkingVisuals.activeSelf != this.working)
        this.WorkingVisuals.SetActive(this.working);
    }

    /// <summary>
    /// Local animation on every client: the lever swings while the machine is busy, the lava
    /// bubbles near the player, and the spinners turn while it works.
    /// </summary>
    private void Update()
    {
      float dt = Time.deltaTime;

      // The lever rests; it swings while the machine has queued work or a pending pull.
      if (this.LeverArm != null && this.IsLive)
      {
        bool busy = !Disabled && (this.QueuedCount > 0 || this.PullPending);
        float target = busy ? this.LeverRunAngle : this.LeverIdleAngle;
        // The rotation is rewritten only while the arm is still moving.
        if (!Mathf.Approximately(this.leverAngle, target))
        {
          // At 300 degrees a second, the default swing from -30 to 110 takes about 0.47 s.
          this.leverAngle = Mathf.MoveTowards(this.leverAngle, target, LeverSwing * dt);
          this.LeverArm.localRotation = this.leverRest * Quaternion.AngleAxis(this.leverAngle, this.LeverAxis);
        }
      }

      // The lava bubble bursts at random intervals — only while the local player is near.
      if (this.LavaBubble != null && this.IsLive && Time.time >= this.nextBubble)
      {
        this.nextBubble = Time.time + UnityEngine.Random.Range(3f, 6f);
        Player player = Player.m_localPlayer;
        if (player != null && (player.transform.position - this.LavaBubble.transform.position).sqrMagnitude < BubbleRange * BubbleRange)
        {
          // Stopping first restarts the burst even if the previous one is still emitting.
          this.LavaBubble.Stop(true, ParticleSystemStopBehavior.StopEmitting);
          this.LavaBubble.Play(true);
        }
      }

      if (!this.working || this.Spinners == null)
        return;
      for (int i = 0; i < this.Spinners.Length; i++)
      {
        Transform spinner = this.Spinners[i];
        if (spinner == null)
          continue;
        // A spinner without its own axis or speed turns about local X at 180 degrees a second.
        Vector3 axis = this.SpinAxes != null && i < this.SpinAxes.Length ? this.SpinAxes[i] : Vector3.right;
        float speed = this.SpinSpeeds != null && i < this.SpinSpeeds.Length ? this.SpinSpeeds[i] : 180f;
        spinner.Rotate(axis, speed * dt, Space.Self);
      }
    }

    private void RPC_Fx(long sender, int kind)
    {
      if (kind == FxLever)
      {
        // The lever effect plays at the lever arm.
        Vector3 at = this.LeverArm != null ? this.LeverArm.position : this.transform.position;
        this.LeverEffects?.Create(at, this.transform.rotation);
      }
      else
      {
        // The produce effect plays at the feed point.
        this.ProduceEffects?.Create(this.FeedPosition, this.transform.rotation);
      }
      this.UpdateVisuals();
    }

    // The lever arm's resting rotation and its current swing angle.
    private Quaternion leverRest;
    private float leverAngle;

    //===================================================================
    // The per-machine tick — the owner's only work loop
    //===================================================================

    private void Tick()
    {
      if (!this.IsLive || !this.nview.IsOwner() || ObjectDB.instance == null || ZDOMan.instance == null)
        return;
      try
      {
        this.OwnerTick();
      }
      catch (Exception ex)
      {
        Logger.LogError($"[Grinder] tick failed: {ex}");
      }
    }

    private void OwnerTick()
    {
      ZDO zdo = this.nview.GetZDO();
      MultiUserChestIntegration.KeepExclusive(this.nview);
      this.EnsureFeed();
      this.TryLoad(zdo);

      List<GrinderQueue.Entry> entries = this.OwnerQueue(zdo);
      State state = this.CurrentState;
      if (entries.Count == 0)
      {
        // An empty queue resets banked progress to zero, so the next load starts a fresh batch.
        if (state != State.Idle)
          this.Anchor(zdo, 0f, State.Idle);
        return;
      }

      if (Disabled)
      {
        if (state != State.Disabled)
          this.Anchor(zdo, this.Progress(), State.Disabled);
        return;
      }

      int head = FirstReadable(entries);
      if (head < 0)
      {
        if (state != State.Stuck)
          this.Anchor(zdo, 0f, State.Stuck);
        return;
      }

      float seconds = SecondsPerItem;
      float progress = this.Progress();
      bool headGrinds = GrinderRecipes.CanGrind(GrinderQueue.Decode(entries[head]));
      // The batch is unfinished and grindable, so the machine just keeps working. The anchor is
      // written only on a state change, so the running anchor is kept and the synced values are
      // not rewritten every second.
      if (progress < seconds && headGrinds)
      {
        if (state != State.Working)
          this.Anchor(zdo, progress, State.Working);
        return;
      }

      // Waiting keeps the banked progress. Because Progress() does not add elapsed time outside
      // Working, the finished batch is held until the store is free.
      if (this.Store == null || StorageOwnership.IsBusy(this.Store))
      {
        if (state != State.Waiting)
          this.Anchor(zdo, progress, State.Waiting);
        return;
      }

      StorageOwnership.Sync(this.Store);
      Inventory output = this.Store.GetInventory();
      if (output == null)
        return;

      State written = state;
      State next = this.GrindBatches(zdo, entries, output, head, headGrinds, seconds, ref progress, ref written);
      // When the queue empties, GrindBatches has already anchored Idle with zero progress, so this
      // only records OutputFull or a return to Working.
      if (entries.Count > 0 && written != next)
        this.Anchor(zdo, progress, next);
    }

    /// <summary>
    /// Applies finished batches back to back, up to the configured number per tick. An item
    /// without a recipe passes through whole. A batch whose outputs do not all fit is not
    /// committed and the machine reports its output full.
    /// </summary>
    private State GrindBatches(ZDO zdo, List<GrinderQueue.Entry> entries, Inventory inv, int head, bool headGrinds, float seconds, ref float progress, ref State written)
    {
      Dictionary<string, long> owed = GrinderRemainders.Load(zdo);
      List<OutputFit.Output> outputs = new List<OutputFit.Output>();
      List<string> ground = new List<string>();
      // At least one batch is tried per tick, even if the config is zero or negative.
      int batches = Mathf.Max(1, ValConfig.GrinderBatchesPerTick.Value);
      State result = State.Working;

      for (int i = 0; i < batches; i++)
      {
        // The caller already found the first batch's head. Later batches rescan because committed
        // entries may have been removed.
        int index = i == 0 ? head : FirstReadable(entries);
        if (index < 0)
          break;
        GrinderQueue.Entry entry = entries[index];
        ItemDrop.ItemData item = GrinderQueue.Decode(entry);
        bool grinds = i == 0 ? headGrinds : GrinderRecipes.CanGrind(item);
        // A grindable item needs a full batch of progress. An item with no recipe passes through
        // without consuming any progress.
        if (grinds && progress < seconds)
          break;

        // Units are clamped to between 1 and the stack. A craft unit of 3 on a stack of 2 grinds
        // 2, and a craft unit of 0 still grinds 1.
        int units = Mathf.Clamp(GrinderRecipes.CraftUnit(item), 1, entry.Stack);
        // Remainders are added to a copy. They replace owed only once the outputs are known to
        // fit, so a batch that is turned back leaves the remainders untouched.
        Dictionary<string, long> trial = new Dictionary<string, long>(owed);
        outputs.Clear();
        if (grinds && this.Payout(item, units, trial, outputs))
        {
          // The batch's seconds are taken here and given back below if the outputs do not fit.
          // This keeps the batch banked for a later tick.
          progress -= seconds;
        }
        else
        {
          // Nothing to grind it into: the whole stack passes through unchanged.
          grinds = false;
          units = entry.Stack;
          ItemDrop.ItemData template = item.Clone();
          template.m_stack = 1;
          outputs.Add(new OutputFit.Output { Template = template, Amount = units });
        }

        // Nothing is written to the store unless every output fits. A partial commit would lose or
        // split the yield.
        if (!OutputFit.Fits(inv, outputs))
        {
          if (grinds)
            progress += seconds;
          result = State.OutputFull;
          break;
        }

        OutputFit.Add(inv, outputs);
        if (grinds)
        {
          owed = trial;
          ground.Add(entry.Name);
        }
        // A stack larger than the craft unit stays at the head with its stack reduced and is
        // ground again in the next batch.
        if (units >= entry.Stack)
          entries.RemoveAt(index);
        else
          GrinderQueue.SetStack(entry, item, entry.Stack - units);

        // Remainders, queue and anchor are saved after every committed batch. A later batch in the
        // same tick that fails to fit cannot undo the earlier ones.
        GrinderRemainders.Save(zdo, owed);
        this.SaveQueue(zdo);
        written = entries.Count == 0 ? State.Idle : State.Working;
        // Progress resets to zero once the queue is empty. Otherwise any surplus carries into the
        // next batch.
        this.Anchor(zdo, entries.Count == 0 ? 0f : progress, written);
        if (entries.Count == 0)
          break;
      }

      if (ground.Count > 0)
      {
        this.PlayEffect(FxProduce);
        if (ValConfig.EnableDebugMode.Value)
          Logger.LogInfo($"[Grinder] ground {string.Join(", ", ground)} at {Mathf.RoundToInt(this.Yield * 100f)}%.");
      }
      return result;
    }

    /// <summary>
    /// Adds an item's returns to what is owed, in thousandths of a unit, and pays out every whole
    /// unit. False when the item has no returns.
    /// </summary>
    private bool Payout(ItemDrop.ItemData item, int units, Dictionary<string, long> owed, List<OutputFit.Output> outputs)
    {
      Dictionary<string, long> returns = new Dictionary<string, long>();
      if (!GrinderRecipes.AddReturns(item, units, this.Yield, returns))
        return false;

      foreach (KeyValuePair<string, long> pair in returns)
      {
        // Remainders are keyed by material and cheated flag, so fractions from cheated items never
        // pay out as normal materials.
        string key = GrinderRemainders.KeyFor(pair.Key, item.m_cheated);
        owed.TryGetValue(key, out long had);
        owed[key] = had + pair.Value;
      }

      // Outputs take the lower of the item's world level and the game's.
      int worldLevel = Mathf.Min(item.m_worldLevel, Game.m_worldLevel);
      foreach (string key in new List<string>(owed.Keys))
      {
        // Amounts are in thousandths of a unit. An owed 2750 pays out 2 and keeps 750 for later
        // batches.
        long whole = owed[key] / 1000L;
        if (whole <= 0L)
          continue;
        ItemDrop.ItemData material = OutputFit.Material(
          ObjectDB.instance.GetItemPrefab(GrinderRemainders.PrefabOf(key, out bool cheated)), cheated, worldLevel);
        if (material == null)
          continue;
        outputs.Add(new OutputFit.Output { Template = material, Amount = (int)whole });
        // Only the whole units paid out are subtracted. The fraction stays owed.
        owed[key] -= whole * 1000L;
      }
      return true;
    }

    //===================================================================
    // The queue, cached against the raw bytes it was parsed from
    //===================================================================

    private byte[] queueRaw;
    private List<GrinderQueue.Entry> queue;

    private List<GrinderQueue.Entry> OwnerQueue(ZDO zdo)
    {
      byte[] raw = zdo.GetByteArray(GrinderQueue.QueueKey, null);
      // This is a reference comparison. The queue is reparsed only when the ZDO hands back a
      // different array than the one last parsed or saved.
      if (this.queue == null || raw != this.queueRaw)
      {
        this.queue = GrinderQueue.Parse(raw);
        this.queueRaw = raw;
      }
      return this.queue;
    }

    private void ForgetQueue()
    {
      this.queue = null;
      this.queueRaw = null;
    }

    private void SaveQueue(ZDO zdo)
    {
      // The saved array is remembered, so the next OwnerQueue call recognises it and does not
      // reparse.
      this.queueRaw = GrinderQueue.Save(zdo, this.queue);
    }

    private static int FirstReadable(List<GrinderQueue.Entry> entries)
    {
      for (int i = 0; i < entries.Count; i++)
      {
        if (GrinderQueue.Decode(entries[i]) != null)
          return i;
      }
      return -1;
    }

    /// <summary>Stores progress, the current time, the current speed and the state together.</summary>
    private void Anchor(ZDO zdo, float progress, State state)
    {
      // Negative progress is stored as zero.
      zdo.Set(ProgressKey, Mathf.Max(0f, progress));
      // Without ZNet, the anchor time is 0. Progress() in turn skips the elapsed time while ZNet
      // is missing.
      zdo.Set(TimeKey, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L);
      zdo.Set(SpeedKey, this.Speed);
      zdo.Set(StateKey, (int)state);
    }

    /// <summary>
    /// Answers a raised pull: moves the hopper's stacks, in grid order, into the queue as far as
    /// the queue's size and byte limit allow. A hopper owned elsewhere is asked for first.
    /// </summary>
    private void TryLoad(ZDO zdo)
    {
      // The pull stays raised while the hopper is missing, busy or owned elsewhere, so every tick
      // retries until the load can be answered.
      if (!zdo.GetBool(PullKey, false))
        return;
      GrinderFeed hopper = this.Feed;
      if (hopper == null || hopper.Box == null || StorageOwnership.IsBusy(hopper.Box))
        return;
      if (!hopper.IsOwner)
      {
        // The hopper's box can be changed only by its owner. This tick asks for ownership, and a
        // later tick loads.
        GrinderOps.AskForFeed(hopper);
        return;
      }

      StorageOwnership.Sync(hopper.Box);
      Inventory source = hopper.Box.GetInventory();
      if (source == null)
        return;

      List<GrinderQueue.Entry> entries = this.OwnerQueue(zdo);
      bool wasEmpty = entries.Count == 0;
      // The owner enforces queue room itself. The lever's check runs on the client and may be out
      // of date.
      int room = Mathf.Max(0, ValConfig.GrinderQueueSize.Value - entries.Count);
      int bytes = GrinderQueue.Bytes(entries);
      List<GrinderQueue.Entry> added = new List<GrinderQueue.Entry>();
      List<ItemDrop.ItemData> taken = new List<ItemDrop.ItemData>();
      foreach (ItemDrop.ItemData item in InGridOrder(source))
      {
        if (taken.Count >= room)
          break;
        GrinderQueue.Entry entry = GrinderQueue.NewEntry(item);
        // Loading stops at the first stack that would push the queue past GrinderQueue.MaxBytes.
        // Later stacks are not skipped over, so grid order is kept.
        if (bytes + entry.Blob.Length > GrinderQueue.MaxBytes)
          break;
        bytes += entry.Blob.Length;
        added.Add(entry);
        taken.Add(item);
      }

      // The pull is cleared even when nothing fit. It is a one-shot request, and another lever
      // pull is needed to try again.
      zdo.Set(PullKey, false);
      if (taken.Count == 0)
        return;

      entries.AddRange(added);
      try
      {
        // The queue is saved before anything leaves the hopper. If saving throws, the cached queue
        // is dropped so the next read reparses the ZDO, and the hopper keeps its items.
        this.SaveQueue(zdo);
      }
      catch
      {
        this.ForgetQueue();
        throw;
      }
      foreach (ItemDrop.ItemData item in taken)
        source.RemoveItem(item);

      // Only a queue that was empty gets a fresh anchor. Adding to a running queue leaves the
      // current batch's anchor alone.
      if (wasEmpty)
        this.Anchor(zdo, 0f, State.Working);
      if (ValConfig.EnableDebugMode.Value)
        Logger.LogInfo($"[Grinder] loaded {taken.Count} stacks from the hopper; {entries.Count} queued.");
    }

    private static List<ItemDrop.ItemData> InGridOrder(Inventory inv)
    {
      List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(inv.GetAllItems());
      // Items are sorted by row, then by column within the row.
      items.Sort((left, right) => left.m_gridPos.y != right.m_gridPos.y
        ? left.m_gridPos.y.CompareTo(right.m_gridPos.y)
        : left.m_gridPos.x.CompareTo(right.m_gridPos.x));
      return items;
    }
  }
}
