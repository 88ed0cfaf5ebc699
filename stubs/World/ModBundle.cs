// Stand-in for the mod's asset bundle (built with Unity, so it cannot be made here): the prefabs
// and sprites the mod loads, as plain GameObjects with the components and fields a Unity prefab
// would carry (script fields set by name, as the bundle's serialized data would), blank art.
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace StandIn
{
    public static class ModBundle
    {
        public const string BundleName = "dvergerautomation";

        [ModuleInitializer]
        internal static void RegisterBundle() => AssetBundle.Register(BundleName, Build);

        private static Assembly mod;

        private static AssetBundle Build(Assembly owner)
        {
            mod = owner;
            AssetBundle bundle = new AssetBundle { name = BundleName };
            GameObject holder = new GameObject("_BundlePrefabs");
            holder.SetActive(false);
            foreach (string sprite in new[] { "DA_Autosorter.png", "DA_SeekingTable.png", "DA_Lighter.png", "DA_Grinder.png" })
                bundle.Add(sprite, Sprite.Create(sprite));

            GameObject sorter = Root(holder, "DA_Autosorter", "$DA_autosorter_name");
            Container deposit = Child(sorter, "DepositBox").AddComponent<Container>();
            deposit.m_name = "$DA_autosorter_name";
            deposit.m_width = 8;
            deposit.m_height = 2;
            deposit.m_rootObjectOverride = sorter.GetComponent<ZNetView>();
            Sockets(sorter, "DA_sorter_cores", 3);
            Script(sorter, "AutomationHub");
            bundle.Add("DA_Autosorter", sorter);

            GameObject table = Root(holder, "DA_SeekingTable", "$DA_seek_name");
            Sockets(table, "DA_seek_cores", 3);
            Script(table, "SeekingTable", ("OrbPoint", Child(table, "OrbPoint", new Vector3(0f, 1.9f, 0f)).transform),
                ("EnabledVisuals", Child(table, "EnabledVisuals")));
            bundle.Add("DA_SeekingTable", table);

            GameObject lighter = Root(holder, "DA_Lighter", "$DA_lighter_name");
            Container tank = Child(lighter, "Tank").AddComponent<Container>();
            tank.m_width = 8;
            tank.m_height = 2;
            Script(lighter, "LighterHub", ("ActiveVisuals", Child(lighter, "ActiveVisuals")), ("PhysicalSmoke", Child(lighter, "PhysicalSmoke")));
            bundle.Add("DA_Lighter", lighter);

            GameObject grinder = Root(holder, "DA_Grinder", "$DA_grinder_name");
            GameObject lever = Child(grinder, "Lever", new Vector3(-1f, 1f, 0f));
            Switch leverSwitch = lever.AddComponent<Switch>();
            GameObject arm = Child(lever, "LeverArm");
            Sockets(grinder, "DA_grinder_cores", 3);
            GameObject body = Child(grinder, "Grinder_Body");
            Container store = Child(body, "GrinderStore").AddComponent<Container>();
            store.m_width = 8;
            store.m_height = 4;
            GameObject bubble = Child(grinder, "LavaBubble");
            Script(grinder, "GrinderHub", ("FeedPoint", Child(grinder, "FeedPoint", new Vector3(1.6f, 0f, 0f)).transform),
                ("Lever", leverSwitch), ("LeverArm", arm.transform), ("WorkingVisuals", Child(grinder, "WorkingVisuals")),
                ("LavaBubble", bubble.AddComponent<ParticleSystem>()), ("Spinners", new[] { Child(body, "Wheel").transform }));
            bundle.Add("DA_Grinder", grinder);

            GameObject feed = Root(holder, "DA_GrinderFeed", "$DA_grinder_feed_name", wear: false);
            Container hopper = feed.AddComponent<Container>();
            hopper.m_width = 8;
            hopper.m_height = 4;
            Script(feed, "GrinderFeed");
            bundle.Add("DA_GrinderFeed", feed);

            bundle.Add("DA_RetrievalBeam", Child(holder, "DA_RetrievalBeam"));
            return bundle;
        }

        private static GameObject Root(GameObject holder, string name, string token, bool wear = true)
        {
            GameObject go = Child(holder, name);
            go.AddComponent<ZNetView>();
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = token;
            if (wear) go.AddComponent<WearNTear>();
            return go;
        }

        private static GameObject Child(GameObject parent, string name, Vector3 at = default)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = at;
            return go;
        }

        /// <summary>A row of core cradles: one Switch and one slot visual each.</summary>
        private static void Sockets(GameObject root, string maskKey, int slots)
        {
            Switch[] switches = new Switch[slots];
            GameObject[] visuals = new GameObject[slots];
            for (int i = 0; i < slots; i++)
            {
                GameObject cradle = Child(root, "CoreSocket" + i, new Vector3(0.4f * i, 1f, 0.5f));
                switches[i] = cradle.AddComponent<Switch>();
                visuals[i] = Child(cradle, "Core");
                visuals[i].SetActive(false);
            }
            Script(root, "CoreSockets", ("Switches", switches), ("SlotVisuals", visuals), ("MaskKey", maskKey),
                ("ActiveVisuals", Child(root, "CoresActive")));
        }

        /// <summary>Adds one of the mod's components and sets its serialized fields by name.</summary>
        private static Component Script(GameObject go, string typeName, params (string Field, object Value)[] fields)
        {
            // A type name missing from the mod throws here, while Unity would load such a prefab
            // anyway and leave a missing-script component in its place.
            Type type = mod.GetType("DvergerAutomation." + typeName, true);
            Component script = go.AddComponent(type);
            foreach (var (field, value) in fields)
            {
                // A field name the script lacks throws here, while Unity silently skips serialized
                // data for a field the script no longer has.
                FieldInfo info = type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?? throw new MissingFieldException(typeName, field);
                info.SetValue(script, value);
            }
            return script;
        }
    }
}
