/*
 * Maps a JSON players response with counts and a player list through Newtonsoft.Json names.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LanriNor.Launcher.Models
{
    public class PlayersResponse
    {
        [JsonProperty("total")] public int Total { get; set; }

        [JsonProperty("online_count")] public int OnlineCount { get; set; }

        /// <summary>
        /// Stays an empty list when the JSON has no players key.
        /// </summary>
        [JsonProperty("players")] public List<PlayerInfo> Players { get; set; } = [];
    }
}
