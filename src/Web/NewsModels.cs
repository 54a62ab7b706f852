/*
 * Holds one parsed news entry with per-language title and summary maps, and the overall result of
 * a news load. Pick chooses which text to show for a language through a fixed fallback chain.
 */
using System;
using System.Collections.Generic;

namespace Launcher.Core.Web
{
    public sealed class NewsItem
    {
        /// <summary>
        /// Tags[3] is "info", the same fallback NormalizeTag uses.
        /// </summary>
        public string Tag { get; set; } = NewsClient.Tags[3];
        public Dictionary<string, string> Title { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Summary { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Url { get; set; }
        /// <summary>
        /// Image is the remote URL that passed IsAllowedImageUrl. ImageFile is just the cached file
        /// name inside the image folder and stays null until that file exists.
        /// </summary>
        public string Image { get; set; }
        public string ImageFile { get; set; }
        public string Date { get; set; }
        public string TitleFor(string lang) => Pick(Title, lang);
        public string SummaryFor(string lang) => Pick(Summary, lang);
        public const string AnyLang = "*";
        /// <summary>
        /// Tries the requested language, then the "*" entry, then "en", then the first non-blank
        /// value in dictionary order, and returns an empty string when none qualify; key lookups
        /// ignore case.
        /// </summary>
        public static string Pick(Dictionary<string, string> map, string lang)
        {
            if (map.Count == 0) return string.Empty;
            string s;
            if (!string.IsNullOrEmpty(lang) && map.TryGetValue(lang, out s) && !string.IsNullOrWhiteSpace(s)) return s;
            if (map.TryGetValue(AnyLang, out s) && !string.IsNullOrWhiteSpace(s)) return s;
            if (map.TryGetValue("en", out s) && !string.IsNullOrWhiteSpace(s)) return s;
            foreach (var kv in map) if (!string.IsNullOrWhiteSpace(kv.Value)) return kv.Value;
            return string.Empty;
        }
    }

    public sealed class NewsResult
    {
        /// <summary>
        /// These defaults give an empty list and the construction time, so a result with nothing
        /// loaded can be enumerated without a null check.
        /// </summary>
        public IReadOnlyList<NewsItem> Items { get; set; } = new NewsItem[0];
        public NewsSource Source { get; set; }
        public DateTime FetchedAt { get; set; } = DateTime.Now;
        public string Error { get; set; }
        public string Url { get; set; }
    }
}
