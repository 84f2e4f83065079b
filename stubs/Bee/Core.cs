// Stand-in for Bee, the build system: each step is carried out as it is set up and gives back the path it produced.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NiceIO;

namespace Bee.Core
{
    public enum DependencyKind
    {
        Lenient
    }

    public static class HostPlatform
    {
        public static bool IsWindows => OperatingSystem.IsWindows();
    }

    public class Backend
    {
        public static Backend Current { get; } = new Backend();

        public List<(NPath Target, NPath[] Dependencies, DependencyKind Kind)> Dependencies { get; } = new();

        public void AddDependency(NPath target, IEnumerable<NPath> dependencies, DependencyKind kind) => Dependencies.Add((target, dependencies.ToArray(), kind));
    }

    public static class TextFile
    {
        public static NPath Setup(NPath path, string text)
        {
            FilesHelper.PrepareDestination(path);
            File.WriteAllText(path.ToString(), text);
            return path;
        }
    }

    public static class FilesHelper
    {
        internal static void PrepareDestination(NPath path)
        {
            Directory.CreateDirectory(path.Parent.MakeAbsolute().ToString());
            if (File.Exists(path.ToString()) || new FileInfo(path.ToString()).LinkTarget != null)
                File.Delete(path.ToString());
        }

        public static NPath SetupCopyFile(NPath destination, NPath source)
        {
            PrepareDestination(destination);
            File.Copy(source.ToString(), destination.ToString());
            return destination;
        }

        public static NPath[] SetupCopyOfExistingFilesInDirectory(NPath destinationDir, NPath sourceDir, Func<NPath, bool> filter = null)
        {
            if (!sourceDir.DirectoryExists())
                return Array.Empty<NPath>();
            return sourceDir.Files(true).Where(f => filter == null || filter(f))
                .Select(f => SetupCopyFile(destinationDir.Combine(f.RelativeTo(sourceDir)), f)).ToArray();
        }

        public static NPath SetupSymlink(NPath target, NPath link)
        {
            PrepareDestination(link);
            if (Directory.Exists(link.ToString()))
                Directory.Delete(link.ToString(), true);
            File.CreateSymbolicLink(link.ToString(), target.ToString());
            return link;
        }
    }
}

namespace Bee.Tools
{
    public class CopyTool
    {
        static readonly CopyTool s_Instance = new CopyTool();

        public static CopyTool Instance() => s_Instance;

        public NPath Setup(NPath destination, NPath source) => Bee.Core.FilesHelper.SetupCopyFile(destination, source);
    }
}
