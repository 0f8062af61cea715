/*
 * Holds the plugin's settings as a lazily loaded singleton that is read from and written to
 * config.json as indented JSON. Property initializers supply the defaults when the file is
 * missing, unreadable or deserializes to null. Load and Save both resolve the file through
 * GetConfigFilePath, so they read and write the same location. Each provider has a
 * ProviderKeyConfig whose GetActiveKey picks the primary or backup key. TestConnectionAsync sends
 * a tiny prompt to Gemini or Groq with a given key and model, reads base URLs from the singleton,
 * and reports the outcome as a TestConnectionResult.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace AIPurchaseEntry.Config
{
    /// <summary>
    /// Key pair and model name for one provider; both keys start as empty strings, and GetActiveKey
    /// also tolerates null values coming from JSON.
    /// </summary>
    public class ProviderKeyConfig
    {
        public string PrimaryApiKey { get; set; } = string.Empty;
        public string BackupApiKey { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;

        /// <summary>
        /// Prefers the primary key, then the backup, and trims whichever is chosen; for example,
        /// primary "  " and backup " abc " yields "abc", and two blank keys yield an empty string.
        /// </summary>
        public string GetActiveKey()
        {
            if (!string.IsNullOrWhiteSpace(PrimaryApiKey)) return PrimaryApiKey.Trim();
            if (!string.IsNullOrWhiteSpace(BackupApiKey)) return BackupApiKey.Trim();
            return string.Empty;
        }
    }

    /// <summary>
    /// WorkingModel names the model that answered; DiscoveredModels is filled only on a Gemini
    /// success and stays an empty list otherwise.
    /// </summary>
    public class TestConnectionResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string WorkingModel { get; set; }
        public List<string> DiscoveredModels { get; set; } = new List<string>();
    }

    public class AIPurchaseSettings
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly object _lock = new object();
        private static AIPurchaseSettings _instance;
        /// <summary>
        /// The outer null test skips locking once the instance exists, and the inner test stops two
        /// threads that both saw null from each calling Load. The instance is never replaced
        /// afterwards, so edits stay in memory until Save runs.
        /// </summary>
        public static AIPurchaseSettings Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = Load();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// The null-conditionals cover a Gemini or Groq section set to null in the JSON, because
        /// Load repairs only Gemini.
        /// </summary>
        public bool IsAnyAiEngineConfigured
        {
            get
            {
                return !string.IsNullOrWhiteSpace(Gemini?.GetActiveKey()) || !string.IsNullOrWhiteSpace(Groq?.GetActiveKey());
            }
        }

        /// <summary>
        /// Uses config.json beside the executing assembly if that file exists. Otherwise it uses
        /// the host's Plugin/AIPurchaseEntry folder if that folder exists. Otherwise it returns a
        /// path beside the assembly, or the app base directory when there is no assembly directory,
        /// even though no file is there yet.
        /// </summary>
        public static string GetConfigFilePath()
        {
            string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (!string.IsNullOrEmpty(assemblyDir) && File.Exists(Path.Combine(assemblyDir, "config.json")))
            {
                return Path.Combine(assemblyDir, "config.json");
            }

            string pluginFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugin", "AIPurchaseEntry");
            if (Directory.Exists(pluginFolder))
            {
                return Path.Combine(pluginFolder, "config.json");
            }

            return Path.Combine(assemblyDir ?? AppDomain.CurrentDomain.BaseDirectory, "config.json");
        }

        /// <summary>
        /// Newtonsoft builds a fresh instance and fills it from the JSON, so settings absent from
        /// the file keep their initializer defaults. A missing file, a null result or any
        /// exception, such as malformed JSON, yields a default instance, and only the exception is
        /// logged.
        /// </summary>
        public static AIPurchaseSettings Load()
        {
            try
            {
                string filePath = GetConfigFilePath();
                if (File.Exists(filePath))
                {
                    string json = File.ReadAllText(filePath, Encoding.UTF8);
                    var settings = JsonConvert.DeserializeObject<AIPurchaseSettings>(json);
                    if (settings != null)
                    {
                        // A JSON "Gemini": null would leave this property null; replacing it keeps
                        // the Model check below and later GetActiveKey calls from throwing.
                        if (settings.Gemini == null) settings.Gemini = new ProviderKeyConfig();
                        // Rewrites a blank Gemini model, or "gemini-2.0-flash" in any casing, to
                        // "gemini-3.8-flash" in memory only; the file keeps the old value until
                        // Save runs. Groq's model gets no such check.
                        if (string.Equals(settings.Gemini.Model, "gemini-2.0-flash", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(settings.Gemini.Model))
                        {
                            settings.Gemini.Model = "gemini-3.8-flash";
                        }
                        return settings;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "[AIPurchaseSettings] Error loading config.json, using defaults.");
            }
            return new AIPurchaseSettings();
        }

        /// <summary>
        /// Creates the directory when it is missing, then overwrites config.json with the whole
        /// object, including both dictionaries. Failures are only logged, so the caller gets no
        /// sign that saving failed.
        /// </summary>
        public void Save()
        {
            try
            {
                string filePath = GetConfigFilePath();
                string dirPath = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(dirPath) && !Directory.Exists(dirPath))
                {
                    Directory.CreateDirectory(dirPath);
                }

                // Newtonsoft writes public read-only properties too, so IsAnyAiEngineConfigured
                // appears in the file; the static Instance does not.
                string json = JsonConvert.SerializeObject(this, Formatting.Indented);
                File.WriteAllText(filePath, json, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[AIPurchaseSettings] Error saving config.json");
            }
        }

        /// <summary>
        /// Checks a key without changing stored settings, but reading Instance inside triggers Load
        /// on first use. A blank key fails before any request is sent. Provider names match
        /// case-insensitively, and any exception outside the Gemini per-model loop becomes a
        /// "Network error" result.
        /// </summary>
        public static async Task<TestConnectionResult> TestConnectionAsync(string provider, string apiKey, string model)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return new TestConnectionResult { Success = false, Message = "API Key cannot be blank." };
            }

            try
            {
                using (var client = new HttpClient())
                {
                    // HttpClient.Timeout applies to each request separately, so the Gemini path
                    // can take far longer in total.
                    client.Timeout = TimeSpan.FromSeconds(20);

                    if (string.Equals(provider, "gemini", StringComparison.OrdinalIgnoreCase))
                    {
                        // Listing is best effort: a non-success status leaves this list empty, and
                        // an exception from the request or the JSON is logged and ignored.
                        var discoveredModels = new List<string>();
                        try
                        {
                            string listUrl = $"{Instance.GeminiApiBaseUrl}/v1beta/models?key={apiKey.Trim()}";
                            var listResp = await client.GetAsync(listUrl).ConfigureAwait(false);
                            if (listResp.IsSuccessStatusCode)
                            {
                                string listJson = await listResp.Content.ReadAsStringAsync().ConfigureAwait(false);
                                var listObj = JObject.Parse(listJson);
                                var modelsArr = listObj["models"] as JArray;
                                if (modelsArr != null)
                                {
                                    foreach (var m in modelsArr)
                                    {
                                        // Strips the "models/" prefix. supportedGenerationMethods
                                        // is an array, so ToString yields its JSON text and the
                                        // Contains below is a substring search over that text.
                                        string name = m["name"]?.ToString()?.Replace("models/", "") ?? "";
                                        string methods = m["supportedGenerationMethods"]?.ToString() ?? "";
                                        // Name filters are case-sensitive substring tests, while
                                        // the "gemini-2.0-flash" exclusion is an exact,
                                        // case-insensitive match, the same rule Load uses.
                                        if (methods.Contains("generateContent") && !name.Contains("embedding") && !name.Contains("aqa") && !name.Contains("imagen") && !name.Contains("veo") && !name.Contains("tts") && !string.Equals(name, "gemini-2.0-flash", StringComparison.OrdinalIgnoreCase))
                                        {
                                            discoveredModels.Add(name);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception listEx)
                        {
                            _logger.Warn(listEx, "Failed to list Gemini models dynamically");
                        }

                        // Models are tried in this order: the caller's trimmed model, unless it is
                        // blank or "gemini-2.0-flash"; then the discovered names containing
                        // "flash", in listing order; then the fixed fallbacks. Exact-string
                        // duplicates are skipped, so a model that is both passed in and discovered
                        // is tried once.
                        var candidates = new List<string>();
                        if (!string.IsNullOrWhiteSpace(model) && !string.Equals(model, "gemini-2.0-flash", StringComparison.OrdinalIgnoreCase))
                        {
                            candidates.Add(model.Trim());
                        }
                        foreach (var m in discoveredModels)
                        {
                            if (m.Contains("flash") && !candidates.Contains(m)) candidates.Add(m);
                        }
                        string[] standardFallbacks = new[] { "gemini-3.8-flash", "gemini-3.5-flash", "gemini-flash-lite-latest", "gemini-3-flash-preview", "gemini-flash-latest" };
                        foreach (string sf in standardFallbacks)
                        {
                            if (!candidates.Contains(sf)) candidates.Add(sf);
                        }


                        // Each failing candidate overwrites lastError, so only the final failure
                        // is reported.
                        string lastError = null;
                        // Stops at the first 2xx response; if no model works, every candidate gets
                        // one POST, each bounded by the timeout.
                        foreach (string candidateModel in candidates)
                        {
                            try
                            {
                                string url = $"{Instance.GeminiApiBaseUrl}/v1beta/models/{candidateModel}:generateContent?key={apiKey.Trim()}";
                                // The minimal prompt caps output at 5 tokens; success is judged by
                                // HTTP status alone, and the reply text is never checked for "OK".
                                var payload = new
                                {
                                    contents = new[] { new { parts = new[] { new { text = "Respond with OK if connected." } } } },
                                    generationConfig = new { maxOutputTokens = 5 }
                                };

                                string jsonPayload = JsonConvert.SerializeObject(payload);
                                var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

                                var resp = await client.PostAsync(url, content).ConfigureAwait(false);
                                string respText = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

                                if (resp.IsSuccessStatusCode)
                                {
                                    // This is the only path that returns the filtered model
                                    // listing to the caller.
                                    return new TestConnectionResult { Success = true, Message = $"Success! Verified connection using model '{candidateModel}'.", WorkingModel = candidateModel, DiscoveredModels = discoveredModels };
                                }
                                else
                                {
                                    lastError = $"Gemini error ({resp.StatusCode}): {respText}";
                                }
                            }
                            catch (Exception ex)
                            {
                                lastError = ex.Message;
                            }
                        }
                        // Every candidate either returns or sets lastError, and the fallback list
                        // guarantees at least one candidate, so the message carries the last
                        // model's error.
                        return new TestConnectionResult { Success = false, Message = lastError ?? "Failed to connect to Gemini." };
                    }
                    else if (string.Equals(provider, "groq", StringComparison.OrdinalIgnoreCase))
                    {
                        // Unlike Gemini, Groq gets a single attempt with no listing or fallbacks,
                        // and the model name is sent untrimmed.
                        string effectiveModel = !string.IsNullOrWhiteSpace(model) ? model : "llama-3.2-90b-vision-preview";
                        string url = Instance.GroqApiBaseUrl + "/openai/v1/chat/completions";
                        // The key goes in a Bearer header on this per-call client instead of the
                        // URL.
                        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey.Trim());

                        // An OpenAI-style chat completion body with max_tokens 10; only the status
                        // code decides the result.
                        var payload = new
                        {
                            model = effectiveModel,
                            messages = new[] { new { role = "user", content = "Respond with OK if connected." } },
                            max_tokens = 10
                        };

                        string jsonPayload = JsonConvert.SerializeObject(payload);
                        var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

                        var resp = await client.PostAsync(url, content).ConfigureAwait(false);
                        string respText = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

                        if (resp.IsSuccessStatusCode)
                        {
                            return new TestConnectionResult { Success = true, Message = $"Success! Groq ({effectiveModel}) connection verified.", WorkingModel = effectiveModel };
                        }
                        else
                        {
                            // The raw response body is included so the caller sees the provider's
                            // own error text.
                            return new TestConnectionResult { Success = false, Message = $"Groq error ({resp.StatusCode}): {respText}" };
                        }
                    }
                    else
                    {
                        return new TestConnectionResult { Success = false, Message = $"Unknown provider: {provider}" };
                    }
                }
            }
            catch (Exception ex)
            {
                return new TestConnectionResult { Success = false, Message = "Network error: " + ex.Message };
            }
        }

        public string EngineMode { get; set; } = "SmartAuto";
        public string ActiveCloudProvider { get; set; } = "gemini"; // "gemini" or "groq"
        /// <summary>
        /// These models apply only when the JSON has no Gemini or Groq section, and Load still
        /// rewrites a blank or "gemini-2.0-flash" Gemini model.
        /// </summary>
        public ProviderKeyConfig Gemini { get; set; } = new ProviderKeyConfig { Model = "gemini-3.8-flash" };
        public ProviderKeyConfig Groq { get; set; } = new ProviderKeyConfig { Model = "llama-3.2-90b-vision-preview" };
        /// <summary>
        /// Where the Gemini and Groq requests go; the defaults are the providers' own hosts.
        /// </summary>
        public string GeminiApiBaseUrl { get; set; } = "https://generativelanguage.googleapis.com";
        public string GroqApiBaseUrl { get; set; } = "https://api.groq.com";
        public bool WatchFolderEnabled { get; set; } = false;
        public string WatchFolderPath { get; set; } = string.Empty;
        public decimal DefaultTargetMarkupPct { get; set; } = 20.0m;
        public bool PromptBarcodePrintOnSave { get; set; } = true;
        public decimal FuzzyMatchThreshold { get; set; } = 0.85m;
        public bool AutoCreateItems { get; set; } = false;
        public long DefaultLocationId { get; set; } = 1L;
        public bool AutoApplyTaxFromMaster { get; set; } = true;
        /// <summary>
        /// Both maps start with case-insensitive keys, so "ABC" and "abc" reach the same entry.
        /// </summary>
        public Dictionary<string, string> VendorTemplateMap { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Persisted in config.json by Save along with every other setting.
        /// </summary>
        public Dictionary<string, long> ItemMappingCache { get; set; } = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
    }
}
