/*
 * Searches a Newznab-style indexer over HTTP and turns its XML feed into DownloadResult entries.
 * Initialize validates the configured URL and key, normalizes the URL into an endpoint ending in
 * "/api", and stores both. SearchAsync builds each request from those stored values, so it depends
 * on Initialize having succeeded. It throws InvalidOperationException on unparseable XML or an
 * error element, and maps each usable item, passing its byte length through FormatBytes.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using CylaVan.Plugins;

namespace CylaVan.Newznab
{
    // Single plugin used for all Usenet/Newznab indexers (NZBGeek, DrunkenSlug, NZBFinder, etc.)
    // Configured with the indexer URL and API key.
    public class NewznabDownloadPlugin : IDownloadProvider
    {
        /// <summary>
        /// Static, so every plugin instance shares one client, and its 30-second timeout and
        /// User-Agent apply to all of their requests.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = true
        })
        {
            Timeout = TimeSpan.FromSeconds(30),
            DefaultRequestHeaders = { { "User-Agent", "CylaVan/1.0" } }
        };

        private string _name = "Usenet Indexer";
        private string _apiEndpoint = "";
        private string _apiKey = "";

        public string PluginId => "NewznabDownloadPlugin";
        public string DisplayName => $"Usenet — {_name}";
        public string Version => "1.0.0";
        public PluginType Type => PluginType.DownloadProvider;
        public string Description => "Searches any Newznab-compatible NZB indexer. Configure with your indexer URL and API key.";
        public bool IsEnabled { get; set; } = false;

        public ConfigField[] GetConfigSchema() => new ConfigField[]
        {
            new ConfigField("Name", "string", "Indexer Name", "NZBGeek",
                false, true),
            new ConfigField("ApiEndpoint", "url", "Base URL", "https://your-indexer.com",
                false, true),
            new ConfigField("ApiKey", "string", "API Key", "Your API key",
                true, true),
        };

        /// <summary>
        /// Returns false before touching any field when the endpoint or key is blank after
        /// trimming, so an earlier successful configuration is kept.
        /// </summary>
        public bool Initialize(Dictionary<string, string> config)
        {
            config.TryGetValue("Name", out string? name);
            config.TryGetValue("ApiEndpoint", out string? apiEndpoint);
            config.TryGetValue("ApiKey", out string? apiKey);

            apiEndpoint = apiEndpoint?.Trim();
            apiKey = apiKey?.Trim();

            if (string.IsNullOrWhiteSpace(apiEndpoint) || string.IsNullOrWhiteSpace(apiKey))
                return false;

            _name = string.IsNullOrWhiteSpace(name) ? "Usenet Indexer" : name.Trim();
            // For example "host/api/" loses its slash, then its "/api", leaving "host", and
            // becomes "host/api"; a plain "host" also ends up as "host/api".
            var endpoint = apiEndpoint.TrimEnd('/');
            // Strip a trailing /api if the user included it — we always append /api ourselves
            if (endpoint.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
                endpoint = endpoint[..^4].TrimEnd('/');
            _apiEndpoint = endpoint + "/api";
            _apiKey = apiKey;
            return true;
        }

        public async Task<List<DownloadResult>> SearchAsync(string query, CancellationToken cancellationToken = default)
        {
            // Both the query and the key are escaped, so spaces or '&' in them cannot split the
            // query string.
            var url = $"{_apiEndpoint}?t=search&o=xml" +
                      $"&q={Uri.EscapeDataString(query)}&apikey={Uri.EscapeDataString(_apiKey)}";

            // GetStringAsync throws on a non-success status, so only successful bodies reach the
            // parser.
            var xml = await _http.GetStringAsync(url, cancellationToken);

            XmlDocument doc;
            XmlNodeList? errors;
            var results = new List<DownloadResult>();

            try
            {
                doc = new XmlDocument();
                doc.LoadXml(xml);
                errors = doc.GetElementsByTagName("error");
            }
            catch (Exception ex)
            {
                // The response snippet is capped at 200 characters with line breaks flattened. The
                // key is cut to its first four characters, and a key of four or fewer becomes just
                // "****", so the exception text never carries the full key.
                var snippet = xml.Length > 200 ? xml[..200].Replace('\n', ' ').Replace('\r', ' ') : xml;
                var maskedKey = _apiKey.Length > 4 ? _apiKey[..4] + "****" : "****";
                var maskedUrl = $"{_apiEndpoint}?t=search&o=xml&q={Uri.EscapeDataString(query)}&apikey={maskedKey}";
                throw new InvalidOperationException(
                    $"XML parse failed — URL: {maskedUrl} | Error: {ex.Message} | Response: {snippet}");
            }

            // An error element anywhere in the document counts as failure, and only the first
            // one's description is reported.
            if (errors is { Count: > 0 })
            {
                var desc = (errors[0] as XmlElement)?.GetAttribute("description") ?? "API error";
                throw new InvalidOperationException($"Newznab API error: {desc}");
            }

            foreach (XmlNode item in doc.GetElementsByTagName("item"))
            {
                var title = item["title"]?.InnerText ?? "";
                var enclosure = item["enclosure"];
                var downloadLink = enclosure?.GetAttribute("url") ?? item["link"]?.InnerText ?? "";

                // Items without a title or any download link are skipped rather than returned
                // half-filled.
                if (string.IsNullOrEmpty(title) || string.IsNullOrEmpty(downloadLink))
                    continue;

                var sizeAttr = enclosure?.GetAttribute("length") ?? "0";
                var pubDateStr = item["pubDate"]?.InnerText ?? "";

                // A missing or non-numeric length becomes 0, which FormatBytes renders as an empty
                // string.
                var size = long.TryParse(sizeAttr, out var sizeBytes) ? sizeBytes : 0L;

                // UploadedDate is null when pubDate is missing or unparseable under the current
                // culture.
                results.Add(new DownloadResult
                {
                    Title = title,
                    DownloadLink = downloadLink,
                    Size = FormatBytes(size),
                    UploadedDate = DateTime.TryParse(pubDateStr, out var date) ? date : null,
                    ProviderName = _name,
                });
            }

            return results;
        }

        /// <summary>
        /// Uses binary units. For example, 1_610_612_736 bytes gives "1.5 GB", 5_242_880 gives "5
        /// MB", and 1536 rounds to "2 KB". Zero or negative input gives "".
        /// </summary>
        private static string FormatBytes(long bytes) => bytes switch
        {
            >= 1_073_741_824 => $"{bytes / (double)1_073_741_824:F1} GB",
            >= 1_048_576     => $"{bytes / (double)1_048_576:F0} MB",
            > 0              => $"{bytes / 1024.0:F0} KB",
            _                => ""
        };
    }
}
