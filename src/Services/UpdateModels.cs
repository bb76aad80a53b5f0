using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;

namespace CalveNia.Services
{
    public sealed class UpdateManifest
    {
        [System.Text.Json.Serialization.JsonPropertyName("version")]
        public string Version { get; set; } = "9.1.0";
        [System.Text.Json.Serialization.JsonPropertyName("downloadUrl")]
        public string DownloadUrl { get; set; } = "https://downloads.example/escaner/agent/CalveNia-v7.zip";
        [System.Text.Json.Serialization.JsonPropertyName("exeSha256")]
        public string ExeSha256 { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("zipSha256")]
        public string ZipSha256 { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("certThumbprint")]
        public string CertThumbprint { get; set; } = "8BF49225A9FB90E6B59FF2DA3139F45A31D0AE28";
        [System.Text.Json.Serialization.JsonPropertyName("mandatory")]
        public bool Mandatory { get; set; } = false;
        [System.Text.Json.Serialization.JsonPropertyName("releaseNotes")]
        public string ReleaseNotes { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("publishedAt")]
        public string PublishedAt { get; set; } = "";
    }

    public sealed class UpdateCheckResult
    {
        public bool CheckedOk { get; set; }
        public bool UpdateAvailable { get; set; }
        public string CurrentVersion { get; set; } = "";
        public string LatestVersion { get; set; } = "";
        public string Message { get; set; } = "";
        public UpdateManifest Manifest { get; set; }
    }

    public sealed class UpdatePrefs
    {
        public bool AutoUpdateEnabled { get; set; } = true;
    }
}
