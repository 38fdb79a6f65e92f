// Stand-in for Android's android.provider.MediaStore and AndroidX.Core's FileProvider (camera capture into a file).
namespace Android.Provider
{
    public static class MediaStore
    {
        public const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE", ExtraOutput = "output";
    }
}

namespace AndroidX.Core.Content
{
    public class FileProvider : Java.Lang.Object
    {
        public static Android.Net.Uri GetUriForFile(Android.Content.Context context, string authority, Java.IO.File file) => Android.Net.Uri.FromFile(file);
    }
}
