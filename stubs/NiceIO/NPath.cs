// Stand-in for NiceIO (the path library the build program uses): paths on this machine, printed with forward slashes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NiceIO
{
    public enum SlashMode
    {
        Native,
        Forward,
        Backward
    }

    public class NPath : IEquatable<NPath>
    {
        readonly string m_Path;

        public NPath(string path)
        {
            m_Path = Normalize(path ?? "");
        }

        static string Normalize(string path)
        {
            path = path.Replace('\\', '/');
            var rooted = path.StartsWith("/");
            var parts = new List<string>();
            foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (part == ".")
                    continue;
                if (part == ".." && parts.Count > 0 && parts[^1] != "..")
                    parts.RemoveAt(parts.Count - 1);
                else if (part != ".." || !rooted)
                    parts.Add(part);
            }
            var joined = string.Join("/", parts);
            return rooted ? "/" + joined : joined;
        }

        public static implicit operator NPath(string path) => path == null ? null : new NPath(path);

        public static NPath CurrentDirectory => new NPath(Directory.GetCurrentDirectory());

        public override string ToString() => m_Path;

        public string ToString(SlashMode mode) => mode == SlashMode.Backward || (mode == SlashMode.Native && Path.DirectorySeparatorChar == '\\') ? m_Path.Replace('/', '\\') : m_Path;

        public bool Equals(NPath other) => other is not null && other.m_Path == m_Path;
        public override bool Equals(object obj) => Equals(obj as NPath);
        public override int GetHashCode() => m_Path.GetHashCode();
        public static bool operator ==(NPath a, NPath b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(NPath a, NPath b) => !(a == b);
        public static string operator +(NPath a, string b) => a.m_Path + b;

        public bool IsRelative => !m_Path.StartsWith("/") && !Path.IsPathRooted(m_Path);
        public bool IsRoot => m_Path == "/" || (m_Path.Length <= 3 && m_Path.EndsWith(":"));
        public string FileName => m_Path.Substring(m_Path.LastIndexOf('/') + 1);
        public string FileNameWithoutExtension => Path.GetFileNameWithoutExtension(FileName);
        public string Extension => Path.GetExtension(FileName);
        public NPath Parent => m_Path.Contains('/') ? new NPath(m_Path.Substring(0, m_Path.LastIndexOf('/')) is var p && p.Length == 0 ? "/" : p) : new NPath("");

        public bool HasExtension(params string[] extensions) => extensions.Any(e => string.Equals(Extension, e.StartsWith(".") ? e : "." + e, StringComparison.OrdinalIgnoreCase));

        public NPath MakeAbsolute() => new NPath(Path.GetFullPath(m_Path.Length == 0 ? "." : m_Path));
        /// <summary>
        /// An absolute argument is returned as it stands in this stub, unlike NiceIO, which throws
        /// when asked to combine a non-relative path.
        /// </summary>
        public NPath Combine(NPath other) => other.IsRelative && m_Path.Length > 0 ? new NPath(m_Path + "/" + other.m_Path) : other;
        public NPath RelativeTo(NPath basePath) => new NPath(Path.GetRelativePath(basePath.MakeAbsolute().m_Path, MakeAbsolute().m_Path));
        public bool IsChildOf(NPath parent) => MakeAbsolute().m_Path.StartsWith(parent.MakeAbsolute().m_Path.TrimEnd('/') + "/");

        public bool FileExists() => File.Exists(m_Path);
        public bool DirectoryExists() => Directory.Exists(m_Path);
        public bool Exists() => FileExists() || DirectoryExists();

        public IEnumerable<NPath> Files(bool recurse = false) => Directory.GetFiles(m_Path, "*", recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).OrderBy(f => f, StringComparer.Ordinal).ToNPaths().ToArray();
        public IEnumerable<NPath> FilesIfExists(string pattern) => DirectoryExists() ? Directory.GetFiles(m_Path, pattern).OrderBy(f => f, StringComparer.Ordinal).ToNPaths().ToArray() : Array.Empty<NPath>();
        public IEnumerable<NPath> Contents() => DirectoryExists() ? Directory.GetFileSystemEntries(m_Path).OrderBy(f => f, StringComparer.Ordinal).ToNPaths().ToArray() : Array.Empty<NPath>();

        public string ReadAllText() => File.ReadAllText(m_Path);
        public string[] ReadAllLines() => File.ReadAllLines(m_Path);
    }

    public static class Extensions
    {
        public static NPath ToNPath(this string path) => new NPath(path);
        public static IEnumerable<NPath> ToNPaths(this IEnumerable<string> paths) => paths.Select(p => new NPath(p));
        public static string SeparateWith(this IEnumerable<string> values, string separator) => string.Join(separator, values);

        public static void ForEach<T>(this IEnumerable<T> values, Action<T> action)
        {
            foreach (var value in values)
                action(value);
        }
    }
}
