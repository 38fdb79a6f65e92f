using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Android.Host;
using Mobile.BLL.Common.BusinessObjects;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mobile.Tests
{
    // Each test: a fresh server replacement in-process on a free loopback port, fresh app data, and the app
    // started from its launcher (or a deep link) on the Android stand-in.
    public abstract class AppTest : IDisposable
    {
        readonly IDisposable _server;
        protected AndroidHost Host { get; private set; }

        /// <summary>
        /// Tests run one at a time because each test resets process-wide state: the server's static
        /// fields, an environment variable, the data folder and the app's singletons.
        /// </summary>
        protected AppTest()
        {
            // Port 0 lets the OS choose a free loopback port. The listener is stopped again so the
            // server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _server = global::Server.App.Start(url);
            // BillingPaid is static and outlives the previous test, so it goes back to "declined"
            // here.
            global::Server.App.BillingPaid = false;
            Environment.SetEnvironmentVariable("MOBILE_SERVER_URL", url + "/");
            AndroidHost.DataFolder = Directory.CreateTempSubdirectory("mobile-test").FullName;
        }

        protected AndroidHost Launch(IDictionary<string, object> link = null)
        {
            var manifest = Path.Combine(AppContext.BaseDirectory, "Properties", "AndroidManifest.xml");
            var app = typeof(Mobile.Android.Resource).Assembly;
            Host?.Kill();   // the app's previous process ends first
            User.Instance.Logout();   // a new app process has nobody signed in
            foreach (var singleton in new object[] { User.Instance, PatientRegistration.Instance, CoreSDKManager.Instance, DORVINIX.Mobile.Core.VideoManager.Instance,
                FFImageLoading.ImageService.Instance })
                Renew(singleton);
            return Host = link == null ? AndroidHost.Start(manifest, app) : AndroidHost.StartWithLink(manifest, app, link);
        }

        // A new app process makes its singletons afresh: each gets the field values a newly made one has.
        static void Renew(object singleton)
        {
            var fresh = Activator.CreateInstance(singleton.GetType(), nonPublic: true);
            // DeclaredOnly gives only one type's own fields, so walking the base types also
            // reaches private fields declared higher up.
            for (var t = singleton.GetType(); t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(singleton, f.GetValue(fresh));
        }

        // Signs in through LoginActivity, as a user would.
        protected AndroidHost SignIn(string userName = "demo", string password = "Demo1234")
        {
            Launch();
            Host.Type("loginUserNameText", userName);
            Host.Type("loginPasswordText", password);
            Host.Click("loginSubmitButton");
            return Host;
        }

        protected string Screen => Host.Screen();

        public void Dispose()
        {
            // Host is still null if the test never launched the app.
            Host?.Kill();
            _server.Dispose();
        }
    }
}
