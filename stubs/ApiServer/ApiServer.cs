// Stand-in for the two HTTPS servers that the agent talks to and that can't be had here: the
// devices API (device and tenant JSON) and the assignments server (tenant JSON and
// edit_json.php). It serves and edits the files of a data folder:
//   device/{uuid}.json            a device, carrying its tenantUUID
//   tenant/{t}/{t}.json           the tenant's current machine list
//   tenant/{t}/versions/*.json    earlier versions, kept on every save and restore
// Usage: mono ApiServer.exe <listen prefix, e.g. http://127.0.0.1:8765/> <data folder> <user> <password>
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ApiServer
{
    public class Server
    {
        private const string VersionFormat = "yyyyMMdd_HHmmss_fffffff";

        private readonly HttpListener listener = new HttpListener();
        private readonly string dataFolder;
        private readonly string expectedAuthorization;

        public Server(string prefix, string dataFolder, string user, string password)
        {
            listener.Prefixes.Add(prefix);
            this.dataFolder = dataFolder;
            expectedAuthorization = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(user + ":" + password));
        }

        public static void Main(string[] args)
        {
            new Server(args[0], args[1], args[2], args[3]).Start();
            Console.WriteLine("ApiServer listening on " + args[0] + ", data in " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(ServeAsync);
        }

        public void Stop()
        {
            listener.Close();
        }

        // Requests are handled one at a time, so a save and a restore never interleave.
        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // The listener was stopped.
                }
                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    Reply(context, 500, "text/plain", ex.Message);
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery);
            string[] segments = request.Url.AbsolutePath.Trim('/').Split('/');
            string authorization = request.Headers["Authorization"];
            bool authorized = authorization == expectedAuthorization;
            // JSON files may be read without credentials, but not with wrong ones.
            bool mayRead = authorization == null || authorized;

            if (segments.Length == 2 && segments[0] == "device" && segments[1].EndsWith(".json"))
            {
                ServeFile(context, mayRead, Path.Combine(dataFolder, "device", segments[1]));
            }
            else if (segments.Length == 3 && segments[0] == "tenant" && segments[2] == segments[1] + ".json")
            {
                ServeFile(context, mayRead, Path.Combine(dataFolder, "tenant", segments[1], segments[2]));
            }
            else if (segments.Length == 3 && segments[0] == "tenant" && segments[2] == "edit_json.php")
            {
                if (!authorized)
                {
                    Reply(context, 401, "text/plain", "Unauthorized");
                    return;
                }
                EditJson(context, Path.Combine(dataFolder, "tenant", segments[1]), segments[1]);
            }
            else
            {
                Reply(context, 404, "text/plain", "Not found");
            }
        }

        private static void ServeFile(HttpListenerContext context, bool mayRead, string path)
        {
            if (!mayRead)
            {
                Reply(context, 401, "text/plain", "Unauthorized");
            }
            else if (File.Exists(path))
            {
                Reply(context, 200, "application/json", File.ReadAllText(path));
            }
            else
            {
                Reply(context, 404, "text/plain", "Not found");
            }
        }

        private static void EditJson(HttpListenerContext context, string tenantFolder, string tenant)
        {
            var request = context.Request;
            string current = Path.Combine(tenantFolder, tenant + ".json");
            string versions = Path.Combine(tenantFolder, "versions");
            string action = request.QueryString["action"];
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }

            if (request.HttpMethod == "GET" && action == "list_versions")
            {
                var list = new JArray();
                if (Directory.Exists(versions))
                {
                    foreach (string file in Directory.GetFiles(versions, "*.json").Select(Path.GetFileName).OrderByDescending(f => f, StringComparer.Ordinal))
                    {
                        DateTime kept = DateTime.ParseExact(Path.GetFileNameWithoutExtension(file), VersionFormat, CultureInfo.InvariantCulture);
                        list.Add(new JObject { ["timestamp"] = kept.ToString("yyyy-MM-dd HH:mm:ss"), ["filename"] = file });
                    }
                }
                Success(context, new JObject { ["versions"] = list });
            }
            else if (request.HttpMethod == "POST" && action == "restore_version")
            {
                // The form body, e.g. restore_file=20240101_120000_0000000.json. System.Web's
                // parser is left alone: under Mono it swaps the configuration system of the
                // process for the web one, and the tests host this server in their own process.
                string name = body.Split('&').Select(pair => pair.Split(new[] { '=' }, 2))
                    .Where(pair => pair.Length == 2 && pair[0] == "restore_file")
                    .Select(pair => Uri.UnescapeDataString(pair[1].Replace('+', ' '))).FirstOrDefault();
                string source = name == null ? null : Path.Combine(versions, name);
                if (source == null || Path.GetFileName(name) != name || !File.Exists(source))
                {
                    Error(context, "Version not found: " + name);
                    return;
                }
                string restored = File.ReadAllText(source);
                KeepVersion(current, versions);
                File.WriteAllText(current, restored);
                Success(context, new JObject());
            }
            else if (request.HttpMethod == "POST" && action == null)
            {
                try
                {
                    if (!(JObject.Parse(body)["machines"] is JArray))
                    {
                        Error(context, "The JSON has no 'machines' array.");
                        return;
                    }
                }
                catch (Newtonsoft.Json.JsonException ex)
                {
                    Error(context, "Invalid JSON: " + ex.Message);
                    return;
                }
                KeepVersion(current, versions);
                File.WriteAllText(current, body);
                Success(context, new JObject());
            }
            else
            {
                Error(context, "Unknown action.");
            }
        }

        // Copies the current file into the versions folder under a name made of the time, moved
        // on by a tick until it is unused, so that two saves in one second keep two versions.
        private static void KeepVersion(string current, string versions)
        {
            if (!File.Exists(current))
            {
                return;
            }
            Directory.CreateDirectory(versions);
            DateTime stamp = DateTime.Now;
            string target;
            while (File.Exists(target = Path.Combine(versions, stamp.ToString(VersionFormat) + ".json")))
            {
                stamp = stamp.AddTicks(1);
            }
            File.Copy(current, target);
        }

        private static void Success(HttpListenerContext context, JObject reply)
        {
            reply.AddFirst(new JProperty("status", "success"));
            Reply(context, 200, "application/json", reply.ToString());
        }

        private static void Error(HttpListenerContext context, string message)
        {
            Reply(context, 200, "application/json", new JObject { ["status"] = "error", ["message"] = message }.ToString());
        }

        private static void Reply(HttpListenerContext context, int status, string contentType, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
