using System;
using Android.OS;

namespace Mobile.Util.Common.Hardware
{
    // The device the app runs on, as the services and the video visit need it.
    public static class Device
    {
        public const string PLATFORM_ANDROID = "Android";

        public static string Platform { get { return PLATFORM_ANDROID; } }

        // Emulators have no usable camera/microphone for a video session.
        public static bool IsSimulator
        {
            get
            {
                string model = Build.Model ?? string.Empty;
                string product = Build.Product ?? string.Empty;
                return model.Contains("Emulator") || model.Contains("Android SDK built for")
                    || product.StartsWith("sdk", StringComparison.OrdinalIgnoreCase) || product.Contains("emulator");
            }
        }
    }
}
