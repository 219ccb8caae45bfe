// Stand-in, not the real thing: the few Java types the client names (Java.Lang.Object as the base of
// bound objects, two exceptions, Java.IO.File over a path).
using System;
using System.IO;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public virtual void Dispose() { }
        public static implicit operator Object(string value) => new JavaString(value);
        public static implicit operator Object(long value) => new JavaLong(value);
    }
    internal sealed class JavaString(string value) : Object { public override string ToString() => value; }
    internal sealed class JavaLong(long value) : Object { public long Value => value; public override string ToString() => value.ToString(); }
    public class SecurityException(string? message = null) : System.Exception(message) { }
    public class UnsupportedOperationException(string? message = null) : System.Exception(message) { }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path) => AbsolutePath = System.IO.Path.GetFullPath(path);
        public File(string parent, string child) : this(System.IO.Path.Combine(parent, child)) { }
        public File(File parent, string child) : this(System.IO.Path.Combine(parent.AbsolutePath, child)) { }
        public string AbsolutePath { get; }
        /// <summary>
        /// Gives the absolute path, while Java's getPath keeps the path as it was given, relative
        /// ones included.
        /// </summary>
        public string Path => AbsolutePath;
        public string Name => System.IO.Path.GetFileName(AbsolutePath);
        public long Length() => System.IO.File.Exists(AbsolutePath) ? new FileInfo(AbsolutePath).Length : 0;
        public bool Exists() => System.IO.File.Exists(AbsolutePath) || Directory.Exists(AbsolutePath);
        public override string ToString() => AbsolutePath;
    }
}
