// Stand-in for Xamarin.Mobile's Xamarin.Media (MediaPicker): the gallery hands back the image file the host holds.
using System;
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;

namespace Xamarin.Media
{
    public class MediaPicker
    {
        internal const string ExtraPath = "xamarin.media.path";
        readonly Context _context;
        public MediaPicker(Context context) { _context = context; }
        /// <summary>
        /// This stub always reports true, unlike the real MediaPicker, which reports whether the
        /// device has a camera.
        /// </summary>
        public bool IsCameraAvailable => true;
        public Intent GetPickPhotoUI() => new Intent(_context, typeof(MediaPickerActivity)).SetAction(Intent.ActionPick).SetType("image/*");
    }

    public sealed class MediaFile : IDisposable
    {
        public MediaFile(string path) { Path = path; }
        public string Path { get; }
        public void Dispose() { }
    }

    public static class MediaFileExtensions
    {
        public static Task<MediaFile> GetMediaFileExtraAsync(this Intent self, Context context)
        {
            var path = self?.GetStringExtra(MediaPicker.ExtraPath);
            return path == null ? Task.FromException<MediaFile>(new MediaFileNotFoundException("No picked media")) : Task.FromResult(new MediaFile(path));
        }
    }

    public class MediaFileNotFoundException : Exception { public MediaFileNotFoundException(string message) : base(message) { } }

    /// <summary>The picker screen: copies the host's photo into the app's cache and returns its path.</summary>
    public class MediaPickerActivity : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            var source = Android.Host.Device.Photo();
            var dest = System.IO.Path.Combine(CacheDir.Path, "picked_" + Guid.NewGuid().ToString("N") + System.IO.Path.GetExtension(source));
            File.Copy(source, dest, true);
            SetResult(Result.Ok, new Intent().PutExtra(MediaPicker.ExtraPath, dest));
            Finish();
        }
    }
}
