// Stand-in for Java's java.io.File, IOException and Serializable (Xamarin's Java.IO).
using System;

namespace Java.IO
{
    public class IOException : Java.Lang.Exception
    {
        public IOException() { }
        public IOException(string message) : base(message) { }
        public IOException(string message, System.Exception inner) : base(message, inner) { }
    }

    public interface ISerializable : Android.Runtime.IJavaObject, IDisposable { }

    public class File : Java.Lang.Object, ISerializable
    {
        public File(string path) { Path = path; }
        public File(File dir, string name) { Path = System.IO.Path.Combine(dir.Path, name); }
        public File(string dir, string name) { Path = System.IO.Path.Combine(dir, name); }

        public string Path { get; }
        public string AbsolutePath => System.IO.Path.GetFullPath(Path);
        public string Name => System.IO.Path.GetFileName(Path);
        public string Parent => System.IO.Path.GetDirectoryName(AbsolutePath);
        public bool Exists() => System.IO.File.Exists(Path) || System.IO.Directory.Exists(Path);
        public long Length() => System.IO.File.Exists(Path) ? new System.IO.FileInfo(Path).Length : 0;
        /// <summary>
        /// Returns true even when the directory already existed, unlike Java's mkdirs, which then
        /// returns false.
        /// </summary>
        public bool Mkdirs() { System.IO.Directory.CreateDirectory(Path); return true; }
        public bool Delete()
        {
            if (System.IO.File.Exists(Path)) { System.IO.File.Delete(Path); return true; }
            // A non-empty directory throws here, where Java's delete returns false.
            if (System.IO.Directory.Exists(Path)) { System.IO.Directory.Delete(Path); return true; }
            return false;
        }
        public File[] ListFiles() => System.IO.Directory.Exists(Path) ? Array.ConvertAll(System.IO.Directory.GetFileSystemEntries(Path), p => new File(p)) : null;
        public override string ToString() => Path;
    }
}
