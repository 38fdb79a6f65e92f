// Stand-in for Android's org.json (JSONObject, JSONArray), kept as System.Text.Json nodes.
using System;
using System.Text.Json.Nodes;

namespace Org.Json
{
    public class JSONException : Java.Lang.Exception { public JSONException(string message) : base(message) { } }

    public class JSONObject : Java.Lang.Object
    {
        internal readonly JsonObject Node;
        public JSONObject() { Node = new JsonObject(); }
        public JSONObject(string json) { Node = Parse(json) as JsonObject ?? throw new JSONException("Not a JSON object"); }
        internal JSONObject(JsonObject node) { Node = node; }
        internal static JsonNode Parse(string json) { try { return JsonNode.Parse(json); } catch (Exception e) { throw new JSONException(e.Message); } }

        public bool Has(string name) => Node.ContainsKey(name);
        public int Length() => Node.Count;
        public JSONObject Put(string name, object value) { Node[name] = JSONArray.ToNode(value); return this; }
        public object Get(string name) => Node.TryGetPropertyValue(name, out var v) ? JSONArray.FromNode(v) : throw new JSONException("No value for " + name);
        public object Opt(string name) => Node.TryGetPropertyValue(name, out var v) ? JSONArray.FromNode(v) : null;
        public string GetString(string name) => Get(name)?.ToString();
        public int GetInt(string name) => Convert.ToInt32(Get(name).ToString());
        public long GetLong(string name) => Convert.ToInt64(Get(name).ToString());
        public bool GetBoolean(string name) => bool.Parse(Get(name).ToString());
        public JSONObject GetJSONObject(string name) => Get(name) as JSONObject ?? throw new JSONException(name + " is not an object");
        public JSONArray GetJSONArray(string name) => Get(name) as JSONArray ?? throw new JSONException(name + " is not an array");
        public override string ToString() => Node.ToJsonString();
    }

    public class JSONArray : Java.Lang.Object
    {
        internal readonly JsonArray Node;
        public JSONArray() { Node = new JsonArray(); }
        public JSONArray(string json) { Node = JSONObject.Parse(json) as JsonArray ?? throw new JSONException("Not a JSON array"); }
        internal JSONArray(JsonArray node) { Node = node; }

        public int Length() => Node.Count;
        public JSONArray Put(object value) { Node.Add(ToNode(value)); return this; }
        public object Get(int index) => index >= 0 && index < Node.Count ? FromNode(Node[index]) : throw new JSONException("Index " + index + " out of range");
        public object Opt(int index) => index >= 0 && index < Node.Count ? FromNode(Node[index]) : null;
        public string GetString(int index) => Get(index)?.ToString();
        public int GetInt(int index) => Convert.ToInt32(Get(index).ToString());
        public JSONObject GetJSONObject(int index) => Get(index) as JSONObject ?? throw new JSONException(index + " is not an object");
        public JSONArray GetJSONArray(int index) => Get(index) as JSONArray ?? throw new JSONException(index + " is not an array");
        public override string ToString() => Node.ToJsonString();

        internal static JsonNode ToNode(object value) => value switch
        {
            null => null,
            JSONObject o => JsonNode.Parse(o.ToString()),
            JSONArray a => JsonNode.Parse(a.ToString()),
            JsonNode n => n,
            _ => JsonValue.Create(value)
        };

        internal static object FromNode(JsonNode node) => node switch
        {
            null => null,
            JsonObject o => new JSONObject(o),
            JsonArray a => new JSONArray(a),
            JsonValue v => v.TryGetValue<string>(out var s) ? s : v.TryGetValue<bool>(out var b) ? b : v.TryGetValue<long>(out var l) ? l : (object)v.GetValue<double>()
        };
    }
}
