// Stand-in for the Gemini and Groq REST endpoints, served on a loopback port with HttpListener.
// It checks keys and models as the providers do, but it is no vision model: its reply is the
// uploaded document read as UTF-8 text, and "OK" for a prompt without a document.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudAi
{
    public sealed class CloudAiStandIn : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly HashSet<string> _geminiKeys;
        private readonly HashSet<string> _groqKeys;
        private readonly HashSet<string> _models;

        public CloudAiStandIn(IEnumerable<string> geminiKeys, IEnumerable<string> groqKeys, IEnumerable<string> models, int port = 0)
        {
            _geminiKeys = new HashSet<string>(geminiKeys);
            _groqKeys = new HashSet<string>(groqKeys);
            _models = new HashSet<string>(models);
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            BaseUrl = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            Task.Run(ServeAsync);
        }

        public string BaseUrl { get; }

        /// <summary>
        /// The prompt text of every generation request, in order of arrival.
        /// </summary>
        public List<string> Prompts { get; } = new List<string>();

        public void Dispose() => _listener.Close();

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    var (status, body) = Handle(context.Request);
                    byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                catch (Exception ex)
                {
                    context.Response.StatusCode = 500;
                    Console.Error.WriteLine(ex);
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        private (int, JObject) Handle(HttpListenerRequest request)
        {
            string path = request.Url.AbsolutePath;
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();

            if (path.StartsWith("/v1beta/models"))
            {
                // Only the key query parameter is checked. The Gemini API also accepts the key in
                // an x-goog-api-key header, which this stub rejects with 400.
                if (!_geminiKeys.Contains(request.QueryString["key"] ?? string.Empty))
                {
                    return (400, Error(400, "API key not valid. Please pass a valid API key.", "INVALID_ARGUMENT"));
                }
                if (request.HttpMethod == "GET" && path == "/v1beta/models")
                {
                    // Every model is listed as supporting generateContent, text-embedding-004
                    // included, and all in one page. The Gemini API lists embedding models with
                    // embedContent instead and pages long lists with nextPageToken.
                    var models = _models.Select(m => new JObject { ["name"] = "models/" + m, ["supportedGenerationMethods"] = new JArray("generateContent") });
                    return (200, new JObject { ["models"] = new JArray(models) });
                }
                string model = path.Substring("/v1beta/models/".Length).Split(':')[0];
                if (request.HttpMethod != "POST" || !path.EndsWith(":generateContent") || !_models.Contains(model))
                {
                    return (404, Error(404, "models/" + model + " is not found for API version v1beta.", "NOT_FOUND"));
                }
                var parts = JObject.Parse(body)["contents"]?[0]?["parts"] as JArray ?? new JArray();
                string reply = Reply(parts.Select(p => p["text"]?.ToString()),
                                     parts.Select(p => p["inlineData"]?["data"]?.ToString()));
                var candidate = new JObject { ["content"] = new JObject { ["role"] = "model", ["parts"] = new JArray(new JObject { ["text"] = reply }) } };
                return (200, new JObject { ["candidates"] = new JArray(candidate) });
            }

            if (request.HttpMethod == "POST" && path == "/openai/v1/chat/completions")
            {
                string auth = request.Headers["Authorization"] ?? string.Empty;
                if (!auth.StartsWith("Bearer ") || !_groqKeys.Contains(auth.Substring(7)))
                {
                    return (401, new JObject { ["error"] = new JObject { ["message"] = "Invalid API Key", ["type"] = "invalid_request_error", ["code"] = "invalid_api_key" } });
                }
                var payload = JObject.Parse(body);
                string model = payload["model"]?.ToString();
                if (!_models.Contains(model))
                {
                    return (404, new JObject { ["error"] = new JObject { ["message"] = "The model `" + model + "` does not exist or you do not have access to it.", ["type"] = "invalid_request_error", ["code"] = "model_not_found" } });
                }
                // Only the first message's content is read. A Groq chat completion takes the whole
                // messages list, so a leading system message would be taken as the prompt here.
                var content = payload["messages"]?[0]?["content"];
                var parts = content as JArray ?? new JArray(new JObject { ["type"] = "text", ["text"] = content?.ToString() });
                string reply = Reply(parts.Select(p => p["text"]?.ToString()),
                                     parts.Select(p => p["image_url"]?["url"]?.ToString()?.Split(',').Last()));
                var choice = new JObject { ["index"] = 0, ["message"] = new JObject { ["role"] = "assistant", ["content"] = reply } };
                return (200, new JObject { ["choices"] = new JArray(choice) });
            }

            return (404, Error(404, "Not found: " + path, "NOT_FOUND"));
        }

        /// <summary>
        /// The document's own text; for several, the first one's object with the items of all.
        /// </summary>
        private string Reply(IEnumerable<string> texts, IEnumerable<string> base64Documents)
        {
            lock (Prompts)
            {
                Prompts.Add(string.Join("\n", texts.Where(t => t != null)));
            }
            var documents = base64Documents.Where(d => d != null).Select(d => Encoding.UTF8.GetString(Convert.FromBase64String(d))).ToList();
            if (documents.Count == 0) return "OK";
            if (documents.Count == 1) return documents[0];

            // A document may wrap its object in a markdown fence or prose: the object is read from its
            // first brace to its last.
            JObject Read(string d) => JObject.Parse(d.Substring(d.IndexOf('{'), d.LastIndexOf('}') - d.IndexOf('{') + 1));
            var merged = Read(documents[0]);
            merged["items"] = new JArray(documents.SelectMany(d => Read(d)["items"] as JArray ?? new JArray()));
            return merged.ToString(Formatting.None);
        }

        private static JObject Error(int code, string message, string status)
        {
            return new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message, ["status"] = status } };
        }
    }
}
