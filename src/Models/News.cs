/*
 * Maps the news API JSON: a list of items, each with a title, an excerpt, an optional preformatted
 * date and an image URL read from the cover field.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LanriNor.Launcher.Models
{
    public class NewsResponse
    {
        [JsonProperty("news")]
        public List<NewsItem> News { get; set; } = new List<NewsItem>();
    }

    public class NewsItem
    {
        [JsonProperty("formatted_date")]
        public string? FormattedDate { get; set; }

        [JsonProperty("cover")]
        public string? ImageUrl { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; } = string.Empty;

        [JsonProperty("excerpt")]
        public string Excerpt { get; set; } = string.Empty;
    }
}
