/*
 * Turns the seeking table's search text into a query and tests entries against it, and fills in
 * the texts each entry is searched by. Parse splits the text into comma-separated phrases and,
 * without the '@' prefix, into name words plus the whole collapsed text. Matches reads the Name,
 * Description and EnchantmentNames that Describe fills in. Plain texts are cached per shared data,
 * magic texts per name, quality and custom data, and effect names per effect type, until
 * ClearCaches empties all three.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace DvergerAutomation
{
    /// <summary>
    /// Two filters in one search field, told apart by the first character:
    /// a leading '@' searches enchantments only, anything else searches
    /// names and descriptions as well as enchantments.
    /// </summary>
    internal static class SeekingSearch
    {
        /// <summary>
        /// Phrases drive the enchantment test; NameWords and Whole stay empty for an '@' query, so
        /// such a query can match on enchantments only.
        /// </summary>
        internal sealed class Query
        {
            internal bool EnchantOnly;
            internal readonly List<string> Phrases = new List<string>();
            internal string[] NameWords = Array.Empty<string>();
            internal string Whole = "";

            /// <summary>
            /// Empty only when no comma piece holds any non-space text, for example ' , ' or a lone
            /// '@' while enchantment search is available; Matches then accepts every entry.
            /// </summary>
            internal bool IsEmpty { get { return Phrases.Count == 0; } }
        }

        private sealed class Texts
        {
            internal string Name;
            internal string Description;
        }

        /// <summary>
        /// Name stays null when Epic Loot gives no display name, and Describe then keeps the plain
        /// name.
        /// </summary>
        private sealed class MagicTexts
        {
            internal string Name;
            internal string[] Enchantments;
        }

        internal const char EnchantOnlyPrefix = '@';

        internal static Query Parse(string text)
        {
            Query query = new Query();
            // Null input becomes an empty string, so Parse returns an empty query instead of
            // throwing.
            string rest = text?.Trim() ?? string.Empty;

            // The prefix counts only while enchantment search is available; otherwise '@' stays in
            // the text, and '@fire' is searched as '@fire' in names and descriptions.
            if (rest.Length > 0 && rest[0] == EnchantOnlyPrefix && EnchantSearchAvailable)
            {
                query.EnchantOnly = true;
                rest = rest.Substring(1);
            }

            // Each comma piece becomes one phrase with its inner whitespace collapsed: 'fire
            // damage, speed' gives 'fire damage' and 'speed'. Pieces left empty by doubled or
            // trailing commas are dropped.
            foreach (string piece in rest.Split(','))
            {
                string phrase = CollapseWhitespace(piece);
                if (phrase.Length > 0) query.Phrases.Add(phrase);
            }

            if (!query.EnchantOnly)
            {
                // Spaces and commas both split name words, so 'iron, sword' gives 'iron' and
                // 'sword', and either one found in the name is enough.
                query.NameWords = rest.Split(NameWordSeparators, StringSplitOptions.RemoveEmptyEntries);
                // Whole keeps its commas, so the description has to contain the full text as
                // typed, with only whitespace collapsed.
                query.Whole = CollapseWhitespace(rest);
            }
            return query;
        }

        internal static bool Matches(Query query, SeekEntry entry)
        {
            if (query.IsEmpty) return true;

            // Name and description can only accept an entry; a miss falls through to the
            // enchantment test.
            if (!query.EnchantOnly)
            {
                foreach (string word in query.NameWords)
                {
                    if (entry.Name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
                if (query.Whole.Length > 0
                    && entry.Description.IndexOf(query.Whole, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }

            // Every phrase must appear in at least one enchantment name: 'fire, speed' matches
            // only an item that has both. An entry without enchantments fails here.
            IReadOnlyList<string> enchantments = entry.EnchantmentNames;
            if (enchantments == null || enchantments.Count == 0) return false;
            foreach (string phrase in query.Phrases)
            {
                bool found = false;
                foreach (string name in enchantments)
                {
                    if (name.IndexOf(phrase, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        found = true;
                        break;
                    }
                }
                if (!found) return false;
            }
            return true;
        }

        // --- Texts ---

        private static readonly Regex RichTextRegex = new Regex("<[^>]*>", RegexOptions.Compiled);
        /// <summary>
        /// Removes {…} spans, such as value slots in effect display texts.
        /// </summary>
        private static readonly Regex PlaceholderRegex = new Regex(@"\{[^}]*\}", RegexOptions.Compiled);
        private static readonly Regex WhitespaceRegex = new Regex(@"\s+", RegexOptions.Compiled);

        private static readonly char[] NameWordSeparators = { ' ', ',' };

        /// <summary>
        /// Items that share one shared-data object share one cached entry.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, Texts> PlainTexts = new Dictionary<ItemDrop.ItemData.SharedData, Texts>();
        private static readonly Dictionary<string, MagicTexts> Magic = new Dictionary<string, MagicTexts>();
        /// <summary>
        /// Maps an effect type to its cleaned name; an empty string is cached for effects without
        /// display text, so they are not looked up again.
        /// </summary>
        private static readonly Dictionary<string, string> EffectNames = new Dictionary<string, string>();
        private static readonly StringBuilder KeyBuilder = new StringBuilder();

        /// <summary>
        /// Removes rich-text tags, so a search does not have to know about
        /// the tags an item's texts use.
        /// </summary>
        internal static string StripRichText(string text)
        {
            return RichTextRegex.Replace(text ?? string.Empty, string.Empty);
        }

        /// <summary>
        /// A magic effect's localized display text, cleaned: rich-text tags
        /// and {placeholders} removed and whitespace collapsed.
        /// </summary>
        internal static string NormalizeEffectName(string localizedDisplayText)
        {
            // Tags go first, then placeholders, then extra whitespace: 'Fire <b>{0}</b> damage'
            // becomes 'Fire {0} damage', then 'Fire  damage', then 'Fire damage'.
            return CollapseWhitespace(PlaceholderRegex.Replace(StripRichText(localizedDisplayText), string.Empty));
        }

        private static string CollapseWhitespace(string text)
        {
            // Any run of whitespace, including tabs and newlines, becomes one space before the
            // ends are trimmed.
            return WhitespaceRegex.Replace(text, " ").Trim();
        }

        /// <summary>
        /// False unless Epic Loot is loaded and carries both endpoints this
        /// filter needs; without them the '@' prefix is inactive.
        /// </summary>
        private static bool? enchantSearch;

        internal static bool EnchantSearchAvailable
        {
            get
            {
                // Epic Loot is asked only on the first read; the answer is kept in the nullable
                // field.
                if (!enchantSearch.HasValue)
                {
                    try
                    {
                        enchantSearch = EpicLootAPI.EpicLoot.IsLoaded()
                            && EpicLootAPI.EpicLoot.HasEndpoint("GetMagicItemJson")
                            && EpicLootAPI.EpicLoot.HasEndpoint("GetMagicItemEffectDefinition");
                    }
                    catch (Exception e)
                    {
                        Logger.LogWarning("[Seeking Table] could not ask Epic Loot about enchantments: " + e.Message);
                        // A failing query is logged and counts as unavailable, so '@' stays
                        // inactive.
                        enchantSearch = false;
                    }
                }
                return enchantSearch.Value;
            }
        }

        internal static void Describe(SeekEntry entry)
        {
            ItemDrop.ItemData sample = entry.Sample;

            // The plain texts first; a magic item then takes its magic
            // name and its enchantment names.
            Texts plain = PlainTextsOf(sample.m_shared);
            entry.Description = plain.Description;
            entry.Name = plain.Name;
            // Reset on every call, so a non-magic entry never keeps enchantment names from an
            // earlier call.
            entry.EnchantmentNames = Array.Empty<string>();

            if (!entry.Magic) return;

            MagicTexts magic = MagicTextsOf(sample);
            if (magic == null) return;

            // The magic name replaces the plain one only when it is non-empty.
            if (!string.IsNullOrEmpty(magic.Name)) entry.Name = magic.Name;
            entry.EnchantmentNames = magic.Enchantments;
        }

        internal static void ClearCaches()
        {
            // Texts are localized when cached, so they keep the old wording until cleared.
            PlainTexts.Clear();
            Magic.Clear();
            EffectNames.Clear();
        }

        private static Texts PlainTextsOf(ItemDrop.ItemData.SharedData shared)
        {
            if (PlainTexts.TryGetValue(shared, out Texts cached)) return cached;

            Localization loc = Localization.instance;
            // Without a Localization instance, the raw name and description tokens are cached
            // after their tags are stripped.
            cached = new Texts
            {
                Name = StripRichText(loc != null ? loc.Localize(shared.m_name) : shared.m_name),
                Description = StripRichText(loc != null ? loc.Localize(shared.m_description) : shared.m_description),
            };
            PlainTexts[shared] = cached;
            return cached;
        }

        private static MagicTexts MagicTextsOf(ItemDrop.ItemData item)
        {
            string key = MagicKey(item);
            // A cached result is returned even if it was stored after a failed read, so a failing
            // item is not asked about again until the caches are cleared.
            if (Magic.TryGetValue(key, out MagicTexts cached)) return cached;

            // Enchantments start empty, so an unidentified item or a failed read leaves nothing
            // for the enchantment test.
            MagicTexts texts = new MagicTexts { Enchantments = Array.Empty<string>() };
            try
            {
                Localization loc = Localization.instance;
                string name = EpicLootAPI.EpicLoot.GetDisplayName(item);
                if (!string.IsNullOrEmpty(name))
                {
                    texts.Name = StripRichText(loc != null ? loc.Localize(name) : name);
                }
                // Unidentified items get a display name only, which keeps their enchantments out
                // of search.
                if (EnchantSearchAvailable
                    && !EpicLootAPI.EpicLoot.IsUnidentified(item))
                {
                    texts.Enchantments = EnchantmentNamesOf(item);
                }
            }
            catch (Exception e)
            {
                // Whatever was read before the exception is still cached.
                Logger.LogWarning("[Seeking Table] reading the enchantments of " + item.m_shared.m_name + " failed: " + e.Message);
            }
            Magic[key] = texts;
            return texts;
        }

        /// <summary>
        /// The names of an item's effects and socketed effects.
        /// </summary>
        private static string[] EnchantmentNamesOf(ItemDrop.ItemData item)
        {
            EpicLootAPI.MagicItem magic = EpicLootAPI.EpicLoot.GetMagicItem(item);
            if (magic == null) return Array.Empty<string>();

            List<string> names = new List<string>();
            if (magic.Effects != null)
            {
                foreach (EpicLootAPI.MagicItemEffect effect in magic.Effects)
                {
                    AddEffectName(effect, names);
                }
            }
            if (magic.Sockets != null)
            {
                foreach (EpicLootAPI.SocketedEffect socket in magic.Sockets)
                {
                    // A null socket passes a null effect, which AddEffectName skips.
                    AddEffectName(socket?.Effect, names);
                }
            }
            return names.ToArray();
        }

        private static void AddEffectName(EpicLootAPI.MagicItemEffect effect, List<string> into)
        {
            if (effect == null || string.IsNullOrEmpty(effect.EffectType)) return;

            if (!EffectNames.TryGetValue(effect.EffectType, out string name))
            {
                // The definition is looked up once per effect type; later items reuse the cached
                // name.
                EpicLootAPI.MagicItemEffectDefinition definition = EpicLootAPI.MagicItemEffectDefinition.Copy(effect.EffectType);
                string display = definition != null ? definition.DisplayText : "";
                Localization loc = Localization.instance;
                name = string.IsNullOrEmpty(display)
                    ? "" // an effect without a name is not searchable
                    : NormalizeEffectName(loc != null ? loc.Localize(display) : display);
                EffectNames[effect.EffectType] = name;
            }
            if (name.Length > 0) into.Add(name);
        }

        /// <summary>
        /// The cache key of a magic item: its name, quality and custom data.
        /// </summary>
        private static string MagicKey(ItemDrop.ItemData item)
        {
            KeyBuilder.Clear();
            // The newline keeps the name and the quality from running into each other in the key.
            KeyBuilder.Append(item.m_shared.m_name).Append('\n').Append(item.m_quality);
            ItemIdentity.AppendCustomData(KeyBuilder, item);
            return KeyBuilder.ToString();
        }
    }
}
