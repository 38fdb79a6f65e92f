// Stand-in for the backend's database: the state of the server stand-in, loaded from seed.json.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;

namespace Server
{
    public class Store
    {
        public JsonObject State { get; }
        int _nextId = 1000;

        Store(JsonObject state) { State = state; }

        public static Store Load()
        {
            string path = Path.Combine(AppContext.BaseDirectory, "seed.json");
            if (!File.Exists(path)) path = Path.Combine(Path.GetDirectoryName(typeof(Store).Assembly.Location) ?? ".", "seed.json");
            var store = new Store((JsonObject)JsonNode.Parse(File.ReadAllText(path), Json.Options));
            foreach (var v in store.Arr("Visits").OfType<JsonObject>())
            {
                // Scheduled visits in the seed are placed relative to the start, so they are always upcoming.
                if (v["VisitDateFromNowMinutes"] == null) continue;
                var start = DateTime.UtcNow.AddMinutes((double)Json.L(v, "VisitDateFromNowMinutes"));
                v.Remove("VisitDateFromNowMinutes");
                v["VisitDate"] = start.ToString("o");
                v["ScheduledStartDateTime"] = start.ToString("o");
                v["ScheduledEndDateTime"] = start.AddMinutes((double)(Json.L(v, "ScheduledDurationMinutes") ?? 30)).ToString("o");
            }
            return store;
        }

        public JsonArray Arr(string name)
        {
            if (!(State[name] is JsonArray a)) State[name] = a = new JsonArray();
            return a;
        }

        public JsonObject Obj(string name) => State[name] as JsonObject ?? new JsonObject();

        public JsonObject Find(string collection, string key, string value)
        {
            if (value == null) return null;
            return Arr(collection).OfType<JsonObject>().FirstOrDefault(o => string.Equals(Json.S(o, key), value, StringComparison.OrdinalIgnoreCase));
        }

        public JsonObject Add(string collection, JsonObject item)
        {
            Arr(collection).Add(item);
            return item;
        }

        public void Remove(string collection, JsonObject item) => Arr(collection).Remove(item);

        // Sets one value by its path: "AppVersions:Android:Version", "Users:0:TemporaryPassword".
        public void Set(string path, string value)
        {
            JsonNode node = State;
            var keys = path.Split(':');
            for (int i = 0; i < keys.Length - 1; i++) node = node is JsonArray a ? a[int.Parse(keys[i])] : node[keys[i]];
            if (node is JsonArray arr) arr[int.Parse(keys[^1])] = value; else node[keys[^1]] = value;
        }

        public long NextId() => ++_nextId;

        public string NewToken() => Guid.NewGuid().ToString("N");
    }
}
