/*
 * Describes the JSON manifest of game content: a version, the target game and platform, a hash
 * algorithm name, and components. Each component has an optional archive and a list of files with
 * paths, sizes and hashes. Every collection and string defaults to empty, so a manifest missing
 * these fields still deserializes without nulls. The exception is Archive, which stays null when
 * absent.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LanriNor.Launcher.Models
{
    /// <summary>
    /// Манифест обновлений игры.
    /// </summary>
    public class Manifest
    {
        [JsonProperty("createdAt")]
        public DateTime CreatedAt { get; set; }

        [JsonProperty("game")]
        public string Game { get; set; } = string.Empty;

        [JsonProperty("platform")]
        public string Platform { get; set; } = string.Empty;

        [JsonProperty("version")]
        public string Version { get; set; } = string.Empty;

        /// <summary>
        /// Names the algorithm behind every Hash value; it is kept as text and not validated here.
        /// </summary>
        [JsonProperty("hashAlgorithm")]
        public string HashAlgorithm { get; set; } = string.Empty;

        [JsonProperty("components")]
        public List<Component> Components { get; set; } = new List<Component>();
    }

    public class Component
    {
        [JsonProperty("managed")]
        public bool Managed { get; set; }

        [JsonProperty("required")]
        public bool Required { get; set; }

        /// <summary>
        /// Nullable: UpdatePlan.TotalDownloadSize counts a component without an archive as zero
        /// bytes.
        /// </summary>
        [JsonProperty("archive")]
        public Archive? Archive { get; set; }

        [JsonProperty("slug")]
        public string Slug { get; set; } = string.Empty;

        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;

        [JsonProperty("version")]
        public string Version { get; set; } = string.Empty;

        [JsonProperty("folder")]
        public string Folder { get; set; } = string.Empty;

        [JsonProperty("files")]
        public List<ComponentFile> Files { get; set; } = new List<ComponentFile>();
    }

    public class Archive
    {
        [JsonProperty("size")]
        public long Size { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; } = string.Empty;

        [JsonProperty("hash")]
        public string Hash { get; set; } = string.Empty;
    }

    public class ComponentFile
    {
        [JsonProperty("size")]
        public long Size { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; } = string.Empty;

        [JsonProperty("hash")]
        public string Hash { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to true, so a file entry without the critical field counts as critical.
        /// </summary>
        [JsonProperty("critical")]
        public bool Critical { get; set; } = true;
    }
}
