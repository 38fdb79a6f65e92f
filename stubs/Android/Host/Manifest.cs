// Stand-in for Android's package manager view of AndroidManifest.xml: package, application, activities and intent filters.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Android.Host
{
    public sealed class Manifest
    {
        static readonly XNamespace A = "http://schemas.android.com/apk/res/android";
        public string Package { get; private set; }
        public string ApplicationName { get; private set; }
        public string ApplicationLabel { get; private set; }
        public string VersionName { get; private set; }
        public Dictionary<string, string> MetaData { get; } = new Dictionary<string, string>();
        public List<ActivityEntry> Activities { get; } = new List<ActivityEntry>();

        public sealed class ActivityEntry
        {
            public string Name, Label, LaunchMode;
            public List<FilterEntry> Filters = new List<FilterEntry>();
        }

        public sealed class FilterEntry
        {
            public List<string> Actions = new List<string>(), Categories = new List<string>(), Schemes = new List<string>(), Hosts = new List<string>();
        }

        public static Manifest Load(string path)
        {
            var root = XDocument.Load(path).Root;
            var app = root.Element("application");
            var m = new Manifest
            {
                Package = (string)root.Attribute("package"),
                VersionName = (string)root.Attribute(A + "versionName"),
                ApplicationName = (string)app?.Attribute(A + "name"),
                ApplicationLabel = (string)app?.Attribute(A + "label"),
            };
            if (app == null) return m;
            // A meta-data entry given by android:resource is kept as its raw attribute text here,
            // whereas Android's meta-data bundle holds the resource ID as an int.
            foreach (var md in app.Elements("meta-data"))
                m.MetaData[(string)md.Attribute(A + "name")] = (string)md.Attribute(A + "value") ?? (string)md.Attribute(A + "resource");
            foreach (var a in app.Elements("activity").Concat(app.Elements("activity-alias")))
            {
                var e = new ActivityEntry { Name = (string)a.Attribute(A + "name") ?? (string)a.Attribute(A + "targetActivity"), Label = (string)a.Attribute(A + "label"), LaunchMode = (string)a.Attribute(A + "launchMode") };
                foreach (var f in a.Elements("intent-filter"))
                {
                    var fe = new FilterEntry();
                    fe.Actions.AddRange(f.Elements("action").Select(x => (string)x.Attribute(A + "name")));
                    fe.Categories.AddRange(f.Elements("category").Select(x => (string)x.Attribute(A + "name")));
                    foreach (var d in f.Elements("data"))
                    {
                        if (d.Attribute(A + "scheme") != null) fe.Schemes.Add((string)d.Attribute(A + "scheme"));
                        if (d.Attribute(A + "host") != null) fe.Hosts.Add((string)d.Attribute(A + "host"));
                    }
                    e.Filters.Add(fe);
                }
                m.Activities.Add(e);
            }
            return m;
        }

        /// <summary>
        /// Only the first MAIN/LAUNCHER activity is returned, and aliases rank after every plain
        /// activity because Load adds them after all activities.
        /// </summary>
        public ActivityEntry Launcher => Activities.FirstOrDefault(a => a.Filters.Any(f => f.Actions.Contains("android.intent.action.MAIN") && f.Categories.Contains("android.intent.category.LAUNCHER")));

        /// <summary>The activity whose filter takes an implicit intent (action and, when the filter names them, scheme and host).</summary>
        public ActivityEntry Match(Android.Content.Intent intent) => Activities.FirstOrDefault(a => a.Filters.Any(f =>
            f.Actions.Contains(intent.Action)
            && (f.Schemes.Count == 0 ? intent.Data == null : intent.Data != null && f.Schemes.Contains(intent.Data.Scheme))
            && (f.Hosts.Count == 0 || intent.Data?.Host != null && f.Hosts.Contains(intent.Data.Host))));
    }
}
