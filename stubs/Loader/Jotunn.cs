// Stand-in for Jotunn: PrefabManager, PieceManager, CustomPrefab, CustomPiece, PieceConfig and its
// requirements, LocalizationManager (JSON files of words per language), AssetUtils (asset
// bundles by name), GUIManager.BlockInput and the admin-only setting attribute. Prefabs and
// pieces added before the world exists reach ZNetScene when it wakes, as with the real loader.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

/// <summary>Settings tags read by the configuration manager; IsAdminOnly marks a server-synced
/// setting that only an admin may change.</summary>
public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
    public bool? Browsable;
    public int? Order;
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public int AmountPerLevel;
        public bool Recover;
        public RequirementConfig() { }
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover;
        }
    }

    public class PieceConfig
    {
        public string Name;
        public string Description;
        public string PieceTable = "Hammer";
        public string Category = "Misc";
        public Sprite Icon;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
        public void AddRequirement(RequirementConfig requirement)
        {
            List<RequirementConfig> list = new List<RequirementConfig>(Requirements) { requirement };
            Requirements = list.ToArray();
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public GameObject Prefab { get; }
        /// <summary>
        /// fixReference is ignored here; in Jotunn, true makes the loader resolve the prefab's mock
        /// references to the game's own objects.
        /// </summary>
        public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; }
    }

    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
        public PieceConfig Config { get; }
        /// <summary>
        /// fixReference is ignored in this stub, where Jotunn would resolve the piece prefab's mock
        /// references when it is true.
        /// </summary>
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab.GetComponent<Piece>();
            PieceTable = pieceConfig.PieceTable;
            Config = pieceConfig;
            if (Piece != null && !string.IsNullOrEmpty(pieceConfig.Name)) Piece.m_name = pieceConfig.Name;
            if (Piece != null && !string.IsNullOrEmpty(pieceConfig.Description)) Piece.m_description = pieceConfig.Description;
            if (Piece != null && pieceConfig.Icon != null) Piece.m_icon = pieceConfig.Icon;
        }
    }

    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> byLanguage = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>Reads a flat JSON object of token (without '$') to text.</summary>
        public void AddJsonFile(string language, string fileContent)
        {
            Dictionary<string, string> words = JsonSerializer.Deserialize<Dictionary<string, string>>(fileContent);
            if (!byLanguage.TryGetValue(language, out Dictionary<string, string> known)) byLanguage[language] = known = new Dictionary<string, string>();
            foreach (var pair in words) known[pair.Key] = pair.Value;
            if (language == "English") Localization.instance.AddWords(words);
        }

        public string TryTranslate(string token)
            => byLanguage.TryGetValue("English", out var words) && words.TryGetValue(token.TrimStart('$'), out string text) ? text : token;
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        private readonly List<CustomPrefab> prefabs = new List<CustomPrefab>();
        /// <summary>Prefabs are kept under an inactive holder, so they never wake.</summary>
        private GameObject holder;

        /// <summary>
        /// No name check is made here, so two prefabs with the same name are both kept, whereas
        /// Jotunn logs a warning and skips a prefab whose name is already registered.
        /// </summary>
        public void AddPrefab(CustomPrefab prefab)
        {
            Hold(prefab.Prefab);
            prefabs.Add(prefab);
        }

        internal void Hold(GameObject prefab)
        {
            if (holder == null) { holder = new GameObject("_JotunnPrefabs"); holder.SetActive(false); }
            if (prefab.transform.parent == null) prefab.transform.SetParent(holder.transform, false);
        }

        public GameObject GetPrefab(string name)
        {
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (found != null) return found;
            foreach (CustomPrefab prefab in prefabs) if (prefab.Prefab.name == name) return prefab.Prefab;
            return null;
        }

        internal IEnumerable<GameObject> Registered() { foreach (CustomPrefab p in prefabs) yield return p.Prefab; }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        private readonly List<CustomPiece> pieces = new List<CustomPiece>();

        public void AddPiece(CustomPiece piece)
        {
            PrefabManager.Instance.Hold(piece.PiecePrefab);
            pieces.Add(piece);
        }

        public CustomPiece GetPiece(string name) => pieces.Find(p => p.PiecePrefab.name == name);
        public IReadOnlyList<CustomPiece> Pieces => pieces;

        /// <summary>Resolves each piece's requirements against the item database and hands the prefabs on.</summary>
        internal IEnumerable<GameObject> Registered()
        {
            foreach (CustomPiece piece in pieces)
            {
                if (piece.Piece != null && ObjectDB.instance != null)
                {
                    List<Piece.Requirement> resources = new List<Piece.Requirement>();
                    foreach (RequirementConfig req in piece.Config.Requirements)
                    {
                        GameObject item = ObjectDB.instance.GetItemPrefab(req.Item);
                        if (item != null) resources.Add(new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = req.Amount, m_amountPerLevel = req.AmountPerLevel, m_recover = req.Recover });
                    }
                    piece.Piece.m_resources = resources.ToArray();
                }
                yield return piece.PiecePrefab;
            }
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly Dictionary<Assembly, CustomLocalization> byMod = new Dictionary<Assembly, CustomLocalization>();

        public CustomLocalization GetLocalization()
        {
            Assembly caller = Assembly.GetCallingAssembly();
            if (!byMod.TryGetValue(caller, out CustomLocalization loc)) byMod[caller] = loc = new CustomLocalization();
            return loc;
        }
    }

    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        /// <summary>Stand-in only: how many blocks are held.</summary>
        public static int Blocks { get; private set; }
        public static void BlockInput(bool block) => Blocks = Math.Max(0, Blocks + (block ? 1 : -1));
    }
}

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        public static AssetBundle LoadAssetBundleFromResources(string bundleName, Assembly resourceAssembly = null)
            => AssetBundle.Open(bundleName, resourceAssembly ?? Assembly.GetCallingAssembly());
    }
}
