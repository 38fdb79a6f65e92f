// The host's part: starts the app's launcher on the Android stand-in, prints the screen, then takes commands
// from standard input and prints the screen after each. `--link key=value ...` starts from a deep link.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Android.Host;

var manifest = Path.Combine(AppContext.BaseDirectory, "Properties", "AndroidManifest.xml");
var app = Assembly.Load("Mobile.Android");
var link = new Dictionary<string, object>();
for (int i = Array.IndexOf(args, "--link") + 1; i > 0 && i < args.Length; i++)
{
    var kv = args[i].Split('=', 2);
    link[kv[0]] = kv.Length > 1 ? kv[1] : "";
}
var host = link.Count > 0 ? AndroidHost.StartWithLink(manifest, app, link) : AndroidHost.Start(manifest, app);
Console.WriteLine(host.Screen());
string line;
while ((line = Console.ReadLine()) != null)
{
    var p = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (p.Length == 0) continue;
    string Arg(int n) => p.Length > n ? p[n] : throw new ArgumentException("usage: " + p[0] + " needs " + n + " argument(s)");
    try
    {
        switch (p[0])
        {
            case "type": host.Type(Arg(1), p.Length > 2 ? p[2] : ""); break;
            case "click": host.Click(Arg(1)); break;
            case "check": host.Check(Arg(1)); break;
            case "select": host.Select(Arg(1), int.Parse(Arg(2))); break;
            case "item": host.Item(Arg(1), int.Parse(Arg(2))); break;
            case "menu": host.Menu(Arg(1)); break;
            case "dialog": host.Dialog(line.Trim().Substring(6).Trim()); break;
            case "back": host.Back(); break;
            case "show": break;
            case "quit": return;
            default: Console.WriteLine("commands: type <id> <text>, click <id>, check <id>, select <id> <pos>, item <id> <pos>, menu <id>, dialog <button or item>, back, show, quit"); continue;
        }
    }
    catch (Exception e) { Console.WriteLine("! " + e.Message); }
    Console.WriteLine(host.Screen());
}
