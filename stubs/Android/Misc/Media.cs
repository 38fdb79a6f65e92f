// Stand-in for Android's android.media (MediaPlayer, ExifInterface): plays nothing, reads a JPEG's orientation.
using System;
using System.IO;

namespace Android.Media
{
    public enum MediaError { Unknown = 1 }
    public enum Orientation { Undefined = 0, Normal = 1, Rotate180 = 3, Rotate90 = 6, Rotate270 = 8 }

    public class MediaPlayer : Java.Lang.Object
    {
        public interface IOnErrorListener : Android.Runtime.IJavaObject, IDisposable { bool OnError(MediaPlayer mp, MediaError what, int extra); }
        public interface IOnPreparedListener : Android.Runtime.IJavaObject, IDisposable { void OnPrepared(MediaPlayer mp); }

        public bool IsPlaying { get; private set; }
        /// <summary>
        /// There are no state checks, where Android's MediaPlayer throws IllegalStateException on
        /// Start outside the prepared, started, paused or completed states.
        /// </summary>
        public void Start() => IsPlaying = true;
        public void Pause() => IsPlaying = false;
        public void Stop() => IsPlaying = false;
        public void Release() => IsPlaying = false;
        public void Reset() => IsPlaying = false;
        public void SeekTo(int msec) { }
    }

    public class ExifInterface : Java.Lang.Object
    {
        public const string TagOrientation = "Orientation";
        readonly int _orientation;

        /// <summary>
        /// A missing or unreadable file gives no orientation, instead of Android's IOException.
        /// </summary>
        public ExifInterface(string filename) { _orientation = ReadOrientation(filename); }

        /// <summary>
        /// Any other tag gives the default.
        /// </summary>
        public int GetAttributeInt(string tag, int defaultValue) => tag == TagOrientation && _orientation > 0 ? _orientation : defaultValue;

        // Finds the orientation entry (0x0112) in a JPEG's APP1 Exif block.
        static int ReadOrientation(string path)
        {
            try
            {
                var b = File.ReadAllBytes(path);
                if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return 0;
                int p = 2;
                while (p + 4 < b.Length && b[p] == 0xFF)
                {
                    int marker = b[p + 1], len = (b[p + 2] << 8) | b[p + 3];
                    if (marker == 0xE1 && p + 10 < b.Length && b[p + 4] == 'E' && b[p + 5] == 'x' && b[p + 6] == 'i' && b[p + 7] == 'f')
                    {
                        int t = p + 10;
                        bool le = b[t] == 'I';
                        int U16(int o) => le ? b[o] | (b[o + 1] << 8) : (b[o] << 8) | b[o + 1];
                        int U32(int o) => le ? U16(o) | (U16(o + 2) << 16) : (U16(o) << 16) | U16(o + 2);
                        int ifd = t + U32(t + 4), n = U16(ifd);
                        for (int i = 0; i < n; i++)
                        {
                            int e = ifd + 2 + i * 12;
                            if (U16(e) == 0x0112) return U16(e + 8);
                        }
                        return 0;
                    }
                    p += 2 + len;
                }
            }
            catch (Exception) { }
            return 0;
        }
    }
}
