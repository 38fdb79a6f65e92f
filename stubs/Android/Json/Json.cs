// Stand-in for Android's org.json JSONArray (what the core-services SDK hands back), kept as JSON text.
using System;
using System.Text.Json.Nodes;

namespace Org.Json
{
    public class JSONException : Java.Lang.Exception { public JSONException(string message) : base(message) { } }

    public class JSONArray : Java.Lang.Object
    {
        readonly JsonArray _node;

        public JSONArray(string json)
        {
            try { _node = JsonNode.Parse(json) as JsonArray; } catch (Exception e) { throw new JSONException(e.Message); }
            if (_node == null) throw new JSONException("Value is not a JSON array");
        }

        public int Length() => _node.Count;
        public override string ToString() => _node.ToJsonString();
    }
}
