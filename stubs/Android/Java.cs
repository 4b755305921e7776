// Stand-in for Android's Java.Lang and Java.IO bindings (the phone's Java runtime, which this
// machine lacks): only the members the app calls.
using System;
using System.IO;

namespace Java.Lang
{
    /// <summary>Base class of every Android object (the app only derives listeners from it).</summary>
    public class Object : IDisposable
    {
        public virtual void Dispose() { }
    }

    public static class JavaSystem
    {
        /// <summary>There is no Java heap here: collects the managed heap instead.</summary>
        public static void Gc() => GC.Collect();
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path) { Path = path; }

        public string Path { get; }
        public string AbsolutePath => System.IO.Path.GetFullPath(Path);
        public bool Mkdirs() { if (Directory.Exists(Path)) return false; Directory.CreateDirectory(Path); return true; }

        public override string ToString() => Path;
    }
}
