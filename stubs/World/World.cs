// Stand-in for the game's world start: builds the scene objects the game would load (network,
// item database, prefabs, HUD, inventory window, the game and the local player at the origin),
// places pieces as the player's build hammer would, and tears the world down again.
using System.Collections.Generic;
using UnityEngine;

namespace StandIn
{
    public static class World
    {
        public const long PlayerId = 1001;
        public static Player Player { get; private set; }
        public static InventoryGui Gui { get; private set; }
        private static readonly List<GameObject> Scene = new List<GameObject>();

        /// <summary>Starts a fresh world; anything of an earlier one is destroyed first.</summary>
        public static void Start()
        {
            Stop();
            ZDOMan.instance = new ZDOMan();
            ZRoutedRpc.instance = new ZRoutedRpc();
            GameObject net = Root("_NetScene");
            net.AddComponent<ZNet>();
            net.AddComponent<ZoneSystem>();

            GameObject holder = Root("_VanillaPrefabs");
            holder.SetActive(false);
            ObjectDB db = Root("_ObjectDB").AddComponent<ObjectDB>();
            Vanilla.AddItems(db, holder.transform);
            Localization.instance.AddWords(Vanilla.Words);
            ZNetScene.Pending.Clear();
            ZNetScene.Pending.AddRange(Vanilla.Pieces(db, holder.transform));
            Root("_ZNetScene").AddComponent<ZNetScene>();

            GameObject hud = Root("_Hud");
            hud.AddComponent<MessageHud>();
            hud.AddComponent<UnityEngine.EventSystems.EventSystem>();
            hud.SetActive(false);
            Hud hudScript = hud.AddComponent<Hud>();
            hudScript.m_buildUi.m_searchField = InventoryGui.CreateSearchField(hud.transform);
            hud.SetActive(true);
            Gui = InventoryGui.CreateScene();
            Scene.Add(Gui.gameObject);

            Game game = Root("_Game").AddComponent<Game>();
            game.m_playerProfile = new PlayerProfile(PlayerId);
            GameObject body = Root("Player");
            body.SetActive(false);
            body.AddComponent<ZNetView>();
            body.AddComponent<ZSyncAnimation>();
            Player = body.AddComponent<Player>();
            body.SetActive(true);
            Player.m_localPlayer = Player;
            Engine.Step(0f);
        }

        /// <summary>Destroys every object of the running world; the loaded plug-in and its prefabs stay.</summary>
        public static void Stop()
        {
            foreach (GameObject go in Engine.Roots())
                if (!Keep(go)) Object.DestroyImmediate(go);
            Scene.Clear();
            Player = null;
            Gui = null;
            Player.m_localPlayer = null;
        }

        private static bool Keep(GameObject go) => go.name == "BepInEx_Manager" || go.name == "_JotunnPrefabs" || go.name == "_BundlePrefabs";

        private static GameObject Root(string name)
        {
            GameObject go = new GameObject(name);
            Scene.Add(go);
            return go;
        }

        /// <summary>Places a piece as the player's hammer does: created at the spot, the player as its creator.</summary>
        public static GameObject Place(string prefabName, Vector3 at)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null) return null;
            GameObject go = Object.Instantiate(prefab, at, Quaternion.identity);
            Piece piece = go.GetComponent<Piece>();
            if (piece != null) piece.SetCreator(PlayerId);
            Engine.Step(0f);
            return go;
        }
    }
}
