// Stand-in for FFImageLoading (Xamarin image loading): loads a URL or file off the main thread and sets it on an ImageView.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Util;
using Android.Widget;
using FFImageLoading.Cache;
using FFImageLoading.Work;

namespace FFImageLoading
{
    public class ImageService
    {
        public static ImageService Instance { get; } = new ImageService();
        internal readonly ConcurrentDictionary<string, byte[]> Memory = new();
        internal Config.Configuration Config { get; private set; } = new Config.Configuration();
        public void Initialize(Config.Configuration configuration) => Config = configuration ?? new Config.Configuration();
        public void InvalidateMemoryCache() => Memory.Clear();
        public TaskParameter LoadUrl(string url) => new TaskParameter(this, url, true);
        public TaskParameter LoadFile(string path) => new TaskParameter(this, path, false);
    }
}

namespace FFImageLoading.Work
{
    public interface ITransformation { string Key { get; } }

    public interface IScheduledWork { bool IsCompleted { get; } void Cancel(); }

    // A load being set up: the source, callbacks and options; Into starts it.
    public class TaskParameter : IScheduledWork
    {
        readonly ImageService _service;
        readonly string _source;
        readonly bool _url;
        Action _finish;
        Action<ImageInformation, LoadingResult> _success;
        Action<Exception> _error;
        CacheType _cache = CacheType.All;
        internal TaskParameter(ImageService service, string source, bool url) { _service = service; _source = source; _url = url; }

        public bool IsCompleted { get; private set; }
        public bool IsCancelled { get; private set; }
        public void Cancel() => IsCancelled = true;
        public TaskParameter Success(Action action) { _success = (i, r) => action(); return this; }
        public TaskParameter Success(Action<ImageInformation, LoadingResult> action) { _success = action; return this; }
        public TaskParameter Error(Action<Exception> action) { _error = action; return this; }
        public TaskParameter Finish(Action<IScheduledWork> action) { _finish = () => action(this); return this; }
        /// <summary>
        /// Transformations and downsampling are ignored in this stub, while FFImageLoading applies
        /// them to the loaded image.
        /// </summary>
        public TaskParameter Transform(ITransformation t) => this;
        public TaskParameter DownSample(int width = 0, int height = 0, bool allowUpscale = false) => this;
        /// <summary>
        /// Memory and Disk are treated alike here: any value but None uses the in-memory cache, and
        /// nothing is written to disk.
        /// </summary>
        public TaskParameter WithCache(CacheType cache) { _cache = cache; return this; }

        public IScheduledWork Into(ImageView view) { _ = IntoAsync(view); return this; }

        public async Task IntoAsync(ImageView view)
        {
            try
            {
                var data = await Task.Run(Read).ConfigureAwait(false);
                var bmp = BitmapFactory.DecodeByteArray(data, 0, data.Length) ?? throw new InvalidDataException("Not an image: " + _source);
                bmp.Source = _source;
                if (!IsCancelled) view?.Post(() => view.SetImageBitmap(bmp));
                // This reports Internet or Disk even when the bytes came from the memory cache,
                // where FFImageLoading reports MemoryCache.
                _success?.Invoke(new ImageInformation(), _url ? LoadingResult.Internet : LoadingResult.Disk);
            }
            catch (Exception ex) { _error?.Invoke(ex); }
            finally { IsCompleted = true; _finish?.Invoke(); }
        }

        async Task<byte[]> Read()
        {
            if (_source != null && _cache != CacheType.None && _service.Memory.TryGetValue(_source, out var hit)) return hit;
            byte[] data;
            if (string.IsNullOrEmpty(_source)) throw new ArgumentException("No image source");
            else if (_url) data = await (_service.Config.HttpClient ?? Shared.Value).GetByteArrayAsync(_source);
            else data = await File.ReadAllBytesAsync(FindFile(_source));
            if (_source != null && _cache != CacheType.None) _service.Memory[_source] = data;
            return data;
        }

        static readonly Lazy<HttpClient> Shared = new(() => new HttpClient { Timeout = TimeSpan.FromSeconds(30) });

        // A bare name is looked for among the app's drawables, as a bundled image.
        static string FindFile(string path)
        {
            if (File.Exists(path)) return path;
            var dir = ResourceTable.ResourcesDir;
            if (dir != null && Directory.Exists(dir))
                foreach (var d in Directory.GetDirectories(dir, "drawable*"))
                    if (File.Exists(System.IO.Path.Combine(d, path))) return System.IO.Path.Combine(d, path);
            throw new FileNotFoundException("Image not found", path);
        }
    }

    public class ImageInformation { }
    public enum LoadingResult { MemoryCache, DiskCache, Internet, Disk, CompiledResource, ApplicationBundle, Stream }
}

namespace FFImageLoading.Cache
{
    public enum CacheType { Memory, Disk, All, None }
}

namespace FFImageLoading.Config
{
    public class Configuration
    {
        public HttpClient HttpClient { get; set; }
    }
}

namespace FFImageLoading.Transformations
{
    public class CircleTransformation : Java.Lang.Object, FFImageLoading.Work.ITransformation
    {
        public CircleTransformation() { }
        /// <summary>
        /// Border size and color are ignored in this stub.
        /// </summary>
        public CircleTransformation(double borderSize, string borderHexColor) { }
        public string Key => "Circle";
    }
}

namespace FFImageLoading.Views
{
    public class ImageViewAsync : ImageView
    {
        public ImageViewAsync(Context context) : base(context) { }
        public ImageViewAsync(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected ImageViewAsync(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }
}
