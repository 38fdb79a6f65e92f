/*
 * Pairs a device through the integrated-device menu: the user accepts the terms, picks a Wi-Fi
 * network the test adds to the host's list, then presses pair first without a password and then
 * with one. The network is removed in finally because Device.WifiNetworks outlives the test.
 */
using System.Text.RegularExpressions;
using Android.Host;
using Xunit;

namespace Mobile.Tests
{
    public class DeviceTests : AppTest
    {
        [Fact]
        public void Pairs_Device_On_Chosen_Network_After_Terms_And_Password()
        {
            Device.WifiNetworks.Add("Clinic-5G");
            try
            {
                SignIn();
                Host.Dialog("No");
                Host.Menu("home");
                Host.Menu("nav_integratedDevice");
                Assert.Contains("By pairing a Tyto device you agree to its terms of use.", Screen);
                Host.Click("btnTytoAcceptTerms");
                Assert.Equal("SelectWifiNetworkActivity", Host.CurrentActivity.GetType().Name);
                Assert.Contains("\"Clinic-5G\"", Screen);
                // Item 1 must be the added network, as the SSID check on the next screen confirms.
                Host.Item("lvItems", 1);
                Assert.Contains("txtTytoSsid TextView \"Clinic-5G\"", Screen);

                Host.Click("btnTytoPair");
                Assert.Contains("error=Please enter the wifi password.", Screen);
                // Until pairing succeeds the pairing code view has no text, so its line ends right
                // after the view type.
                Assert.Matches("txtTytoPairingCode TextView\r?\n", Screen);
                Host.Type("txtTytoWifiPassword", "secret123");
                Host.Click("btnTytoPair");
                // A six-digit code appears only once a password has been entered.
                Assert.Matches(new Regex("txtTytoPairingCode TextView \"Pairing code: \\d{6}\""), Screen);
            }
            finally { Device.WifiNetworks.Remove("Clinic-5G"); }
        }
    }
}
