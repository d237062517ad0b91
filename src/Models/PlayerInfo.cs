/*
 * Maps one player's stats from the players API JSON: level, score, death and kill counts, total
 * playtime as an integer and as preformatted text, last-online text and a platform id. The JSON
 * field names for kills and playtime are lowercase, unlike the C# properties.
 */
using Newtonsoft.Json;

namespace LanriNor.Launcher.Models
{
    /// <summary>
    /// Статистика игрока.
    /// </summary>
    public class PlayerInfo
    {
        [JsonProperty("level")]
        public int Level { get; set; }

        [JsonProperty("score")]
        public int Score { get; set; }

        [JsonProperty("deaths")]
        public int Deaths { get; set; }

        [JsonProperty("zombiekills")]
        public int ZombieKills { get; set; }

        [JsonProperty("playerkills")]
        public int PlayerKills { get; set; }

        [JsonProperty("totalplaytime")]
        public int TotalPlaytime { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;

        [JsonProperty("formattedPlaytime")]
        public string FormattedPlaytime { get; set; } = string.Empty;

        [JsonProperty("lastonline")]
        public string LastOnline { get; set; } = string.Empty;

        [JsonProperty("platformId")]
        public string PlatformId { get; set; } = string.Empty;
    }
}
