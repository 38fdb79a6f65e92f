// The host's part: starts the app's launcher on the Android stand-in, prints the screen, then takes commands
// from standard input and prints the screen after each. `--link key=value ...` starts from a deep link.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
// --splash-screen: a build that lets the user pick the server instance at start.
Mobile.Android.ZenraTiaApplication.splashScreenEnabled = Array.IndexOf(args, "--splash-screen") >= 0;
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
            case "enter": host.Enter(Arg(1)); break;
            case "check": host.Check(Arg(1)); break;
            case "select": host.Select(Arg(1), int.Parse(Arg(2))); break;
            case "item": host.Item(Arg(1), int.Parse(Arg(2))); break;
            case "longpress": host.LongPress(Arg(1), p.Length > 2 ? int.Parse(p[2]) : -1); break;
            case "pull": host.Pull(Arg(1)); break;
            case "menu": host.Menu(Arg(1)); break;
            case "dialog": host.Dialog(line.Trim().Substring(6).Trim()); break;
            case "back": host.Back(); break;
            case "join": host.Run(() => DORVINIX.Mobile.Core.VideoManager.Instance.JoinRemoteUser(Arg(1))); break; // a remote party (video id) joins the call
            case "leave": host.Run(() => DORVINIX.Mobile.Core.VideoManager.Instance.LeaveRemoteUser(Arg(1))); break;
            case "card": var exp = Arg(2).Split('/'); Card.IO.CardIOActivity.HostCard = new Card.IO.CreditCard(Arg(1), int.Parse(exp[0]), int.Parse(exp[1]), "123", "94105"); break; // the card the scanner will see
            case "link": host.OpenLink(line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(kv => kv.Split('=', 2)).ToDictionary(kv => kv[0], kv => (object)(kv.Length > 1 ? kv[1] : ""))); break;
            case "show": break;
            case "quit": return;
            default: Console.WriteLine("commands: type <id> <text>, enter <id>, click <id>, check <id>, select <id> <pos>, item <id> <pos>, longpress <id> [pos], pull <id>, menu <id>, dialog <button or item>, back, link <key=value ...>, card <number> <mm/yyyy>, join <video id>, leave <video id>, show, quit"); continue;
        }
    }
    catch (Exception e) { Console.WriteLine("! " + e.Message); }
    Console.WriteLine(host.Screen());
}
