// Stand-in for the backend server: the service endpoints the app's SAL calls, state in memory seeded from seed.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Server
{
    public static class App
    {
        public const string DEFAULT_URL = "http://127.0.0.1:5080";

        // The billing stand-in answers "declined" unless a test sets this.
        public static bool BillingPaid { get; set; }

        // The running server's state (tests read it, e.g. the mails in "Outbox", or change it).
        public static Store Current { get; private set; }

        public static void Main(string[] args)
        {
            Build(args, null).Run();
        }

        // For tests: serve on url (e.g. http://127.0.0.1:0 style free port chosen by the caller) with fresh state.
        public static WebApplication Start(string url, params string[] args)
        {
            var app = Build(args, url);
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        static WebApplication Build(string[] args, string url)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            if (url != null) builder.WebHost.UseUrls(url);
            else if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls(DEFAULT_URL);
            var app = builder.Build();
            var store = Current = Store.Load();
            // --Seed:<path>=<value> overrides a seed value, e.g. --Seed:AppVersions:Android:MinimumSupportedVersion=2.0.0
            foreach (var kv in builder.Configuration.GetSection("Seed").AsEnumerable(true)) if (kv.Value != null) store.Set(kv.Key, kv.Value);
            var api = new Api(store);
            app.MapPost("/api/{service}/{method}", (HttpContext ctx, string service, string method) => api.Handle(ctx, service, method));
            app.MapGet("/api/PatientVisit/ChartPdf", (HttpContext ctx) => api.ChartPdf(ctx));
            app.MapGet("/api/PatientVisit/Image/{visitId}/{file}", (string visitId, string file) => api.Image(visitId, file));
            app.MapGet("/api/PatientDetail/InsuranceCard/{id}/{side}", (string id, string side) => api.InsuranceCard(id, side));
            app.MapGet("/api/PatientDetail/ProfilePicture/{id}/{file}", (string id, string file) => api.ProfilePicture(id));
            return app;
        }
    }

    // An error the service reports: code, message and HTTP status.
    public class ApiError : Exception
    {
        public string Code { get; }
        public int Status { get; }
        public ApiError(string code, string message, int status = 400) : base(message) { Code = code; Status = status; }
    }

    // One call: the JSON body, the signed-in user (if any) and the state.
    public class Req
    {
        public JsonObject Body;
        public JsonObject User;
        public Store Store;
        public string BaseUrl;  // this server's address, for links the app downloads

        public string S(string name) => Json.S(Body, name);
        public bool B(string name) => Json.B(Body, name);
        public long? L(string name) => Json.L(Body, name);
        public JsonObject O(string name) => Body[name] as JsonObject;
        public JsonArray A(string name) => Body[name] as JsonArray ?? new JsonArray();

        public JsonObject Need(string collection, string key, string value, string what)
        {
            return Store.Find(collection, key, value) ?? throw new ApiError("not_found", what + " not found.", 404);
        }
    }

    public static class Json
    {
        public static readonly JsonNodeOptions Options = new JsonNodeOptions { PropertyNameCaseInsensitive = true };

        public static string S(JsonNode n, string name)
        {
            var v = n?[name] as JsonValue;
            if (v == null) return null;
            return v.TryGetValue(out string s) ? s : v.ToJsonString().Trim('"');
        }

        public static bool B(JsonNode n, string name)
        {
            var v = n?[name] as JsonValue;
            if (v == null) return false;
            if (v.TryGetValue(out bool b)) return b;
            return bool.TryParse(S(n, name), out b) && b;
        }

        public static long? L(JsonNode n, string name)
        {
            var v = n?[name] as JsonValue;
            if (v == null) return null;
            if (v.TryGetValue(out long l)) return l;
            if (v.TryGetValue(out double d)) return (long)d;
            return long.TryParse(S(n, name), out l) ? l : (long?)null;
        }

        public static decimal D(JsonNode n, string name)
        {
            var v = n?[name] as JsonValue;
            if (v == null) return 0;
            if (v.TryGetValue(out decimal d)) return d;
            return decimal.TryParse(S(n, name), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out d) ? d : 0;
        }

        public static JsonArray Array(IEnumerable<JsonNode> items) => new JsonArray(items.Select(i => i?.DeepClone()).ToArray());

        // Only the named fields (the shape the app's object has), skipping absent ones.
        public static JsonObject Pick(JsonObject o, params string[] names)
        {
            var c = new JsonObject();
            if (o == null) return null;
            foreach (var n in names) if (o.TryGetPropertyValue(n, out var v)) c[n] = v?.DeepClone();
            return c;
        }

        public static JsonObject Copy(JsonObject o, params string[] without)
        {
            var c = (JsonObject)o.DeepClone();
            foreach (var w in without) c.Remove(w);
            return c;
        }
    }

    public partial class Api
    {
        readonly Store _store;
        readonly Dictionary<string, (bool auth, Func<Req, JsonObject> run)> _handlers = new Dictionary<string, (bool, Func<Req, JsonObject>)>(StringComparer.OrdinalIgnoreCase);

        public Api(Store store)
        {
            _store = store;
            AddLogin();
            AddPatientDetail();
            AddPatientVisit();
            AddOthers();
        }

        void On(string name, bool auth, Func<Req, JsonObject> run) => _handlers[name] = (auth, run);

        public async Task<IResult> Handle(HttpContext ctx, string service, string method)
        {
            JsonObject result;
            int status = 200;
            try
            {
                if (!_handlers.TryGetValue(service + "/" + method, out var h)) throw new ApiError("not_found", "No such service: " + service + "/" + method, 404);
                string text = await new StreamReader(ctx.Request.Body, Encoding.UTF8).ReadToEndAsync();
                var req = new Req { Store = _store, BaseUrl = ctx.Request.Scheme + "://" + ctx.Request.Host + "/", Body = (string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text, Json.Options)) as JsonObject ?? new JsonObject(Json.Options) };
                lock (_store)
                {
                    req.User = Authenticate(ctx.Request.Headers.Authorization.ToString());
                    if (h.auth && req.User == null) throw new ApiError("auth_required", "Please sign in again.", 401);
                    result = h.run(req) ?? new JsonObject();
                    if (result["Successful"] == null) result["Successful"] = true;
                    result = (JsonObject)result.DeepClone();
                }
            }
            catch (ApiError e)
            {
                status = e.Status;
                result = Fail(e.Code, e.Message);
            }
            return Results.Content(result.ToJsonString(), "application/json", Encoding.UTF8, status);
        }

        public static JsonObject Fail(string code, string message, string associatedValue = null)
        {
            var msg = new JsonObject { ["Code"] = code, ["IsError"] = true, ["Messages"] = new JsonArray(message) };
            if (associatedValue != null) msg["AssociatedValue"] = associatedValue;
            return new JsonObject { ["Successful"] = false, ["Messages"] = new JsonArray(msg) };
        }

        // Basic user:password, or a bearer token handed out by RequestBearerToken / a sign-in.
        JsonObject Authenticate(string header)
        {
            if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                var token = _store.Find("Tokens", "AccessToken", header.Substring(7).Trim());
                if (token == null || DateTime.Parse(Json.S(token, "Expires")).ToUniversalTime() < DateTime.UtcNow) return null;
                return _store.Find("Users", "UserName", Json.S(token, "UserName"));
            }
            if (header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                string[] parts = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())).Split(':', 2);
                var user = _store.Find("Users", "UserName", parts[0]);
                return user != null && parts.Length == 2 && Json.S(user, "Password") == parts[1] ? user : null;
            }
            return null;
        }
    }
}
