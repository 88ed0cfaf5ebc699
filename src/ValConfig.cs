/*
 * Declares every setting the mod reads as a static ConfigEntry field and creates all of them in
 * one Bind call against the plug-in's ConfigFile, grouped into five sections. Every field stays
 * null until Bind has run, so Bind must come before any machine reads a setting. Each entry gets a
 * default and a description, and most numeric entries also get an AcceptableValueRange, which
 * BepInEx uses to clamp values set outside it. The row counts of the Autosorter, Lighter and
 * Grinder stores take their bounds and defaults from constants, so each range and its default are
 * kept in one place.
 */
using BepInEx.Configuration;

namespace DvergerAutomation
{
    /// <summary>
    /// Every setting the mod reads, bound once from the plug-in's Awake.
    /// </summary>
    internal static class ValConfig
    {
        /// <summary>
        /// The Autosorter's deposit chest is limited to 1–8 rows, with 2 as the default.
        /// </summary>
        internal const int MinDepositRows = 1;
        /// <summary>
        /// Eight rows of 8 slots give the largest deposit chest, 64 slots.
        /// </summary>
        internal const int MaxDepositRows = 8;
        /// <summary>
        /// The default of 2 rows is 16 slots.
        /// </summary>
        internal const int DefaultDepositRows = 2;

        /// <summary>
        /// Section names are part of each entry's identity in BepInEx, so renaming one makes values
        /// already saved under the old name go unread.
        /// </summary>
        private const string Client = "Client";
        private const string Autosorter = "Autosorter";
        private const string Seeking = "Seeking Table";
        private const string Lighter = "Lighter";
        private const string Grinder = "Grinder";

        // Client
        internal static ConfigEntry<bool> EnableDebugMode;
        /// <summary>
        /// A per-player switch; its description ties it to SeekAllowGround, the server-side
        /// setting.
        /// </summary>
        internal static ConfigEntry<bool> SeekGroundItems;
        internal static ConfigEntry<bool> SeekShowBeam;
        internal static ConfigEntry<float> SeekBeamSeconds;
        internal static ConfigEntry<bool> LighterPhysicalSmoke;

        // Autosorter
        internal static ConfigEntry<bool> AutomationEnabled;
        /// <summary>
        /// Autosorter entries: reach, rescan timing, which storage it links and its chest size.
        /// </summary>
        internal static ConfigEntry<bool> RequireCores;
        internal static ConfigEntry<float> ScanRadius;
        internal static ConfigEntry<float> RangePerCore;
        internal static ConfigEntry<float> ScanInterval;
        internal static ConfigEntry<bool> FastInitialScan;
        internal static ConfigEntry<bool> CraftFromBoats;
        internal static ConfigEntry<bool> CraftFromCarts;
        internal static ConfigEntry<int> AutosorterRows;

        // Seeking Table
        internal static ConfigEntry<bool> SeekEnabled;
        /// <summary>
        /// Seeking Table entries, mirroring the Autosorter's core and reach settings.
        /// </summary>
        internal static ConfigEntry<bool> SeekRequireCores;
        internal static ConfigEntry<float> SeekRadius;
        internal static ConfigEntry<float> SeekRangePerCore;
        internal static ConfigEntry<bool> SeekFromBoats;
        internal static ConfigEntry<bool> SeekFromCarts;
        internal static ConfigEntry<bool> SeekFromHoppers;
        internal static ConfigEntry<bool> SeekAllowGround;

        // Lighter
        internal static ConfigEntry<bool> LighterEnabled;
        /// <summary>
        /// Lighter entries: reach, refuelling period, excluded pieces and tank size.
        /// </summary>
        internal static ConfigEntry<float> LighterRadius;
        internal static ConfigEntry<float> LighterInterval;
        internal static ConfigEntry<string> LighterIgnoredPieces;
        internal static ConfigEntry<int> LighterStoreRows;

        // Grinder
        internal static ConfigEntry<bool> GrinderEnabled;
        /// <summary>
        /// Grinder entries: yield, speed, queue, magic-item handling, blacklist and store sizes.
        /// </summary>
        internal static ConfigEntry<int> GrinderBaseYield;
        internal static ConfigEntry<int> GrinderYieldPerCore;
        internal static ConfigEntry<float> GrinderSpeedPerCore;
        internal static ConfigEntry<float> GrinderSecondsPerItem;
        internal static ConfigEntry<int> GrinderQueueSize;
        internal static ConfigEntry<int> GrinderBatchesPerTick;
        internal static ConfigEntry<bool> GrinderMagicMundane;
        internal static ConfigEntry<bool> GrinderMagicEnchant;
        internal static ConfigEntry<string> GrinderBlacklist;
        internal static ConfigEntry<int> GrinderStoreRows;
        internal static ConfigEntry<int> GrinderFeedRows;

        internal static void Bind(ConfigFile config)
        {
            // Client
            EnableDebugMode = config.Bind(Client, "EnableDebugMode", false,
                new ConfigDescription("Writes extra lines to the log about what the machines do.", null));
            SeekGroundItems = config.Bind(Client, "SeekGroundItems", true,
                new ConfigDescription("The Seeking Table window also lists items lying on the ground (when the server allows it). The window's ground switch changes this.", null));
            SeekShowBeam = config.Bind(Client, "SeekShowBeam", true,
                new ConfigDescription("Shows a beam from the Seeking Table to where an item was taken.", null));
            // The beam lasts between 0.1 and 10 seconds.
            SeekBeamSeconds = config.Bind(Client, "SeekBeamSeconds", 1.5f,
                new ConfigDescription("How long the Seeking Table's beam stays visible, in seconds.",
                    new AcceptableValueRange<float>(0.1f, 10f)));
            LighterPhysicalSmoke = config.Bind(Client, "LighterPhysicalSmoke", true,
                new ConfigDescription("Shows the Lighter's smoke.", null));

            // Autosorter
            AutomationEnabled = config.Bind(Autosorter, "AutomationEnabled", true,
                new ConfigDescription("Turns the Autosorter on or off.", null));
            RequireCores = config.Bind(Autosorter, "RequireCores", false,
                new ConfigDescription("An Autosorter without a Black Core installed links nothing.", null));
            ScanRadius = config.Bind(Autosorter, "ScanRadius", 20f,
                new ConfigDescription("How far the Autosorter reaches without cores, in meters.",
                    new AcceptableValueRange<float>(1f, 100f)));
            // Per the descriptions, reach grows with cores: 20 m plus 3 cores × 5 m gives 35 m. A
            // value of 0 makes cores add no reach.
            RangePerCore = config.Bind(Autosorter, "RangePerCore", 5f,
                new ConfigDescription("Meters of reach each installed Black Core adds to the Autosorter.",
                    new AcceptableValueRange<float>(0f, 50f)));
            // Rescans can be 1 to 300 seconds apart.
            ScanInterval = config.Bind(Autosorter, "ScanInterval", 10f,
                new ConfigDescription("Seconds between the Autosorter's full rescans of its surroundings.",
                    new AcceptableValueRange<float>(1f, 300f)));
            // Per the description, this overrides ScanInterval with one-second rescans for the
            // first minute.
            FastInitialScan = config.Bind(Autosorter, "FastInitialScan", true,
                new ConfigDescription("For its first minute the Autosorter rescans every second, whenever storage or stations around it change.", null));
            CraftFromBoats = config.Bind(Autosorter, "CraftFromBoats", true,
                new ConfigDescription("The Autosorter also links the storage of boats in range.", null));
            CraftFromCarts = config.Bind(Autosorter, "CraftFromCarts", true,
                new ConfigDescription("The Autosorter also links the storage of carts in range.", null));
            // The default and the range come from the constants above, so they cannot drift apart.
            AutosorterRows = config.Bind(Autosorter, "AutosorterRows", DefaultDepositRows,
                new ConfigDescription("Rows of the Autosorter's deposit chest (8 slots each).",
                    new AcceptableValueRange<int>(MinDepositRows, MaxDepositRows)));

            // Seeking Table
            SeekEnabled = config.Bind(Seeking, "SeekEnabled", true,
                new ConfigDescription("Turns the Seeking Table on or off.", null));
            SeekRequireCores = config.Bind(Seeking, "SeekRequireCores", false,
                new ConfigDescription("A Seeking Table without a Black Core installed stays dormant.", null));
            SeekRadius = config.Bind(Seeking, "SeekRadius", 20f,
                new ConfigDescription("How far the Seeking Table reaches without cores, in meters.",
                    new AcceptableValueRange<float>(1f, 100f)));
            // Same form as RangePerCore: 20 m plus 2 cores × 5 m gives 30 m.
            SeekRangePerCore = config.Bind(Seeking, "SeekRangePerCore", 5f,
                new ConfigDescription("Meters of reach each installed Black Core adds to the Seeking Table.",
                    new AcceptableValueRange<float>(0f, 50f)));
            SeekFromBoats = config.Bind(Seeking, "SeekFromBoats", true,
                new ConfigDescription("The Seeking Table also lists the storage of boats in range.", null));
            SeekFromCarts = config.Bind(Seeking, "SeekFromCarts", true,
                new ConfigDescription("The Seeking Table also lists the storage of carts in range.", null));
            SeekFromHoppers = config.Bind(Seeking, "SeekFromHoppers", true,
                new ConfigDescription("The Seeking Table also lists the stores of hoppers in range.", null));
            // This is the only entry passed ConfigurationManagerAttributes with IsAdminOnly set,
            // matching its description as a server setting.
            SeekAllowGround = config.Bind(Seeking, "SeekAllowGround", true,
                new ConfigDescription("Players may list and take items lying on the ground with the Seeking Table. Set by the server.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));

            // Lighter
            LighterEnabled = config.Bind(Lighter, "LighterEnabled", true,
                new ConfigDescription("Turns the Lighter on or off.", null));
            LighterRadius = config.Bind(Lighter, "LighterRadius", 10f,
                new ConfigDescription("How far the Lighter reaches for fires and cooking stations, in meters.",
                    new AcceptableValueRange<float>(1f, 50f)));
            LighterInterval = config.Bind(Lighter, "LighterInterval", 10f,
                new ConfigDescription("Seconds between the Lighter's refuelling rounds.",
                    new AcceptableValueRange<float>(1f, 600f)));
            // The empty default excludes no piece; names are separated by commas.
            LighterIgnoredPieces = config.Bind(Lighter, "LighterIgnoredPieces", "",
                new ConfigDescription("Comma separated prefab names of pieces the Lighter never fuels.", null));
            // The bounds and default come from LighterHub's constants.
            LighterStoreRows = config.Bind(Lighter, "LighterStoreRows", LighterHub.DefaultStoreRows,
                new ConfigDescription("Rows of the Lighter's fuel tank (8 slots each).",
                    new AcceptableValueRange<int>(LighterHub.MinStoreRows, LighterHub.MaxStoreRows)));

            // Grinder
            GrinderEnabled = config.Bind(Grinder, "GrinderEnabled", true,
                new ConfigDescription("Turns the Grinder on or off.", null));
            // Yield starts here and grows with cores: 50 + 3 × 10 gives 80%.
            GrinderBaseYield = config.Bind(Grinder, "GrinderBaseYield", 50,
                new ConfigDescription("Percent of an item's materials the Grinder returns without cores.",
                    new AcceptableValueRange<int>(0, 100)));
            // Per the description, the total stops at 100: 50 + 6 × 10 would be 110, so it gives
            // 100.
            GrinderYieldPerCore = config.Bind(Grinder, "GrinderYieldPerCore", 10,
                new ConfigDescription("Percent of yield each installed Black Core adds (the total never passes 100).",
                    new AcceptableValueRange<int>(0, 100)));
            // Each core adds this fraction of speed: 2 cores at 0.25 make grinding 50% faster, per
            // the description.
            GrinderSpeedPerCore = config.Bind(Grinder, "GrinderSpeedPerCore", 0.25f,
                new ConfigDescription("Speed each installed Black Core adds, as a fraction (0.25 = 25% faster).",
                    new AcceptableValueRange<float>(0f, 4f)));
            GrinderSecondsPerItem = config.Bind(Grinder, "GrinderSecondsPerItem", 10f,
                new ConfigDescription("Seconds one batch takes to grind without cores.",
                    new AcceptableValueRange<float>(1f, 600f)));
            GrinderQueueSize = config.Bind(Grinder, "GrinderQueueSize", 32,
                new ConfigDescription("How many stacks the Grinder's queue holds.",
                    new AcceptableValueRange<int>(1, 256)));
            // Finished batches beyond this number wait for later seconds.
            GrinderBatchesPerTick = config.Bind(Grinder, "GrinderBatchesPerTick", 10,
                new ConfigDescription("The most finished batches the Grinder applies each second.",
                    new AcceptableValueRange<int>(1, 100)));
            // This and GrinderMagicEnchant are separate switches, one for crafting materials and
            // one for enchanting materials.
            GrinderMagicMundane = config.Bind(Grinder, "GrinderMagicMundane", true,
                new ConfigDescription("Enchanted items (Epic Loot) grind into their crafting materials.", null));
            GrinderMagicEnchant = config.Bind(Grinder, "GrinderMagicEnchant", true,
                new ConfigDescription("Enchanted items (Epic Loot) grind into their enchanting materials.", null));
            // The empty default blacklists nothing; names are separated by commas.
            GrinderBlacklist = config.Bind(Grinder, "GrinderBlacklist", "",
                new ConfigDescription("Comma separated prefab names of items the Grinder never grinds.", null));
            // The output store and the hopper share GrinderStore's bounds and default, but each is
            // sized on its own.
            GrinderStoreRows = config.Bind(Grinder, "GrinderStoreRows", GrinderStore.DefaultRows,
                new ConfigDescription("Rows of the Grinder's output store (8 slots each).",
                    new AcceptableValueRange<int>(GrinderStore.MinRows, GrinderStore.MaxRows)));
            GrinderFeedRows = config.Bind(Grinder, "GrinderFeedRows", GrinderStore.DefaultRows,
                new ConfigDescription("Rows of the Grinder's hopper (8 slots each).",
                    new AcceptableValueRange<int>(GrinderStore.MinRows, GrinderStore.MaxRows)));
        }
    }
}
