// Stands in for Unity's Xcode API (PBXProject): reads, edits and writes an Xcode project.pbxproj over plist-cil.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Claunia.PropertyList;
using UnityEditor.iOS.Xcode.PBX;

namespace UnityEditor.iOS.Xcode
{
    public class PBXProject
    {
        // extension -> (lastKnownFileType, build phase: s sources, f frameworks, r resources, n none)
        static readonly Dictionary<string, (string type, char phase)> s_FileTypes = new()
        {
            [".a"] = ("archive.ar", 'f'),
            [".framework"] = ("wrapper.framework", 'f'),
            [".xcframework"] = ("wrapper.xcframework", 'f'),
            [".dylib"] = ("compiled.mach-o.dylib", 'f'),
            [".so"] = ("compiled.mach-o.dylib", 'f'),
            [".tbd"] = ("sourcecode.text-based-dylib-definition", 'f'),
            [".m"] = ("sourcecode.c.objc", 's'),
            [".mm"] = ("sourcecode.cpp.objcpp", 's'),
            [".c"] = ("sourcecode.c.c", 's'),
            [".cpp"] = ("sourcecode.cpp.cpp", 's'),
            [".cc"] = ("sourcecode.cpp.cpp", 's'),
            [".cxx"] = ("sourcecode.cpp.cpp", 's'),
            [".s"] = ("sourcecode.asm", 's'),
            [".swift"] = ("sourcecode.swift", 's'),
            [".metal"] = ("sourcecode.metal", 's'),
            [".h"] = ("sourcecode.c.h", 'n'),
            [".hpp"] = ("sourcecode.cpp.h", 'n'),
            [".pch"] = ("sourcecode.c.h", 'n'),
            [".entitlements"] = ("text.plist.entitlements", 'n'),
            [".xcconfig"] = ("text.xcconfig", 'n'),
            [".xcodeproj"] = ("wrapper.pb-project", 'n'),
            [".bundle"] = ("wrapper.plug-in", 'r'),
            [".xib"] = ("file.xib", 'r'),
            [".storyboard"] = ("file.storyboard", 'r'),
            [".png"] = ("image.png", 'r'),
            [".jpg"] = ("image.jpeg", 'r'),
            [".jpeg"] = ("image.jpeg", 'r'),
            [".xcassets"] = ("folder.assetcatalog", 'r'),
            [".plist"] = ("text.plist.xml", 'r'),
            [".strings"] = ("text.plist.strings", 'r'),
            [".json"] = ("text.json", 'r'),
            [".txt"] = ("text", 'r'),
            [".xml"] = ("text.xml", 'r'),
        };

        NSDictionary m_Root, m_Objects;
        int m_Count;
        internal string m_ProjectFolder;

        public static string GetUnityTestTargetName() => "Unity-iPhone Tests";

        public void ReadFromFile(string path)
        {
            m_ProjectFolder = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(path)));
            ReadFromString(File.ReadAllText(path));
        }

        public void ReadFromString(string text)
        {
            m_Root = (NSDictionary)PropertyListParser.Parse(Encoding.UTF8.GetBytes(text));
            m_Objects = (NSDictionary)m_Root["objects"];
        }

        public string WriteToString()
        {
            var sorted = new NSDictionary();
            foreach (var kv in m_Objects.OrderBy(kv => Isa(kv.Key), StringComparer.Ordinal).ThenBy(kv => kv.Key, StringComparer.Ordinal))
                sorted[kv.Key] = kv.Value;
            m_Root["objects"] = m_Objects = sorted;
            var sb = new StringBuilder("// !$*UTF8*$!\n");
            Write(sb, m_Root, "");
            return sb.Append('\n').ToString();
        }

        static void Write(StringBuilder sb, NSObject o, string indent)
        {
            if (o is NSDictionary d)
            {
                sb.Append("{\n");
                foreach (var kv in d)
                {
                    sb.Append(indent).Append('\t').Append(Quote(kv.Key)).Append(" = ");
                    Write(sb, kv.Value, indent + "\t");
                    sb.Append(";\n");
                }
                sb.Append(indent).Append('}');
            }
            else if (o is NSArray a)
            {
                sb.Append("(\n");
                foreach (var item in a)
                {
                    sb.Append(indent).Append('\t');
                    Write(sb, item, indent + "\t");
                    sb.Append(",\n");
                }
                sb.Append(indent).Append(')');
            }
            else
                sb.Append(Quote(o.ToString()));
        }

        static string Quote(string s) => Regex.IsMatch(s, "^[A-Za-z0-9_$/:.]+$") && !s.Contains("___") && !s.Contains("//")
            ? s
            : "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\t", "\\t") + "\"";

        internal NSDictionary Obj(string guid) => guid != null && m_Objects.TryGetValue(guid, out var o) ? o as NSDictionary : null;

        internal NSDictionary Project => Obj(ProjectGuid());

        string Isa(string guid) => Ns.Str(Obj(guid), "isa");

        internal string AddObject(string seed, NSDictionary obj)
        {
            string guid;
            do
                guid = PBXGUID.Generate($"{Ns.Str(obj, "isa")}:{seed}#{++m_Count}");
            while (m_Objects.ContainsKey(guid));
            m_Objects[guid] = obj;
            return guid;
        }

        T Wrap<T>(string guid, string isa) where T : PBXObjectData, new() => Isa(guid) == isa ? new T { guid = guid, m_Dict = Obj(guid) } : null;

        // targets and configurations

        public string ProjectGuid() => m_Root["rootObject"].ToString();

        IEnumerable<string> Targets => Ns.Guids(Project, "targets");

        public string TargetGuidByName(string name) => Targets.FirstOrDefault(t => Ns.Str(Obj(t), "name") == name);

        public string FindTargetGuidByName(string name) => TargetGuidByName(name);

        public string GetUnityMainTargetGuid() => TargetGuidByName("Unity-iPhone");

        public string GetUnityFrameworkTargetGuid() => TargetGuidByName("UnityFramework");

        List<string> Configs(string target) => Ns.Guids(Obj(Ns.Str(Obj(target), "buildConfigurationList")), "buildConfigurations");

        public IEnumerable<string> BuildConfigNames() => Configs(ProjectGuid()).Select(c => Ns.Str(Obj(c), "name")).ToList();

        public string BuildConfigByName(string target, string name) => Configs(target).FirstOrDefault(c => Ns.Str(Obj(c), "name") == name);

        public void SetTargetAttributes(string key, string value)
        {
            var attributes = Ns.Dict(Ns.Dict(Project, "attributes"), "TargetAttributes");
            foreach (var target in Targets)
                Ns.Dict(attributes, target)[key] = new NSString(value);
        }

        // build settings

        IEnumerable<NSDictionary> Settings(IEnumerable<string> targets) => targets.SelectMany(Configs).Distinct().Select(c => Ns.Dict(Obj(c), "buildSettings")).ToList();

        static List<string> Values(NSDictionary settings, string name) => !settings.TryGetValue(name, out var v) ? new List<string>()
            : v is NSArray a ? a.Select(o => o.ToString()).ToList() : new List<string> { v.ToString() };

        static void Store(NSDictionary settings, string name, List<string> values)
        {
            if (values.Count == 0)
                settings.Remove(name);
            else if (values.Count == 1 && !(settings.TryGetValue(name, out var old) && old is NSArray))
                settings[name] = new NSString(values[0]);
            else
                settings[name] = Ns.Array(values);
        }

        public void SetBuildProperty(string target, string name, string value) => SetBuildProperty(new[] { target }, name, value);

        public void SetBuildProperty(IEnumerable<string> targets, string name, string value)
        {
            foreach (var settings in Settings(targets))
                settings[name] = new NSString(value);
        }

        public void SetBuildPropertyForConfig(string configGuid, string name, string value) => Ns.Dict(Obj(configGuid), "buildSettings")[name] = new NSString(value);

        public void AddBuildProperty(string target, string name, string value) => UpdateBuildProperty(new[] { target }, name, new[] { value }, null);

        public void AddBuildProperty(IEnumerable<string> targets, string name, string value) => UpdateBuildProperty(targets, name, new[] { value }, null);

        public void RemoveBuildProperty(string target, string name) => RemoveBuildProperty(new[] { target }, name);

        public void RemoveBuildProperty(IEnumerable<string> targets, string name)
        {
            foreach (var settings in Settings(targets))
                settings.Remove(name);
        }

        public void UpdateBuildProperty(string target, string name, IEnumerable<string> addValues, IEnumerable<string> removeValues) =>
            UpdateBuildProperty(new[] { target }, name, addValues, removeValues);

        public void UpdateBuildProperty(IEnumerable<string> targets, string name, IEnumerable<string> addValues, IEnumerable<string> removeValues)
        {
            foreach (var settings in Settings(targets))
            {
                var values = Values(settings, name);
                if (removeValues != null)
                    values.RemoveAll(removeValues.Contains);
                foreach (var value in addValues ?? Enumerable.Empty<string>())
                {
                    if (!values.Contains(value))
                        values.Add(value);
                }
                Store(settings, name, values);
            }
        }

        // removes each run of these values, in this order (e.g. "-weak_framework", "CoreMotion")
        public void RemoveBuildPropertyValueList(IEnumerable<string> targets, string name, IEnumerable<string> valueList)
        {
            var run = valueList.ToList();
            foreach (var settings in Settings(targets))
            {
                var values = Values(settings, name);
                for (int i = 0; i + run.Count <= values.Count;)
                {
                    if (values.Skip(i).Take(run.Count).SequenceEqual(run))
                        values.RemoveRange(i, run.Count);
                    else
                        i++;
                }
                Store(settings, name, values);
            }
        }

        public string GetBuildPropertyForAnyConfig(string target, string name) => GetBuildPropertyForAnyConfig(new[] { target }, name);

        public string GetBuildPropertyForAnyConfig(IEnumerable<string> targets, string name) =>
            Settings(targets).Where(s => s.ContainsKey(name)).Select(s => string.Join(" ", Values(s, name))).FirstOrDefault();

        // files and groups, found by project path (the display names through the group tree)

        string MainGroup => Ns.Str(Project, "mainGroup");

        string DisplayName(string guid) => Ns.Str(Obj(guid), "name") ?? Path.GetFileName(Ns.Str(Obj(guid), "path") ?? "");

        static string[] Split(string projectPath) => projectPath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries).Where(c => c != ".").ToArray();

        string Child(string group, string name) => Ns.Guids(Obj(group), "children").FirstOrDefault(c => DisplayName(c) == name);

        string FindByProjectPath(string projectPath)
        {
            var guid = MainGroup;
            foreach (var part in Split(projectPath))
            {
                if ((guid = Child(guid, part)) == null)
                    break;
            }
            return guid;
        }

        string AddChild(string group, string seed, NSDictionary obj)
        {
            var guid = AddObject(seed, obj);
            Ns.Arr(Obj(group), "children").Add(new NSString(guid));
            return guid;
        }

        static string FileType(string name) => s_FileTypes.TryGetValue(Path.GetExtension(name).ToLowerInvariant(), out var t) ? t.type : "file";

        static string Tree(PBXSourceTree tree) => tree switch
        {
            PBXSourceTree.Absolute => "<absolute>",
            PBXSourceTree.Group => "<group>",
            PBXSourceTree.Sdk => "SDKROOT",
            _ => "SOURCE_ROOT"
        };

        public bool IsKnownExtension(string ext) => s_FileTypes.ContainsKey(ext);

        public string FindFileGuidByProjectPath(string projectPath)
        {
            var guid = FindByProjectPath(projectPath);
            return guid == null || Isa(guid) == "PBXGroup" ? null : guid;
        }

        /// <summary>
        /// Unity's PBXProject throws when path and projectPath have different extensions, and when
        /// projectPath is not found it reuses a file reference with the same real path. This stub
        /// does neither: it matches only by projectPath and otherwise adds a new reference, plus
        /// any groups on the way that are missing.
        /// </summary>
        public string AddFile(string path, string projectPath, PBXSourceTree sourceTree = PBXSourceTree.Source)
        {
            var existing = FindFileGuidByProjectPath(projectPath);
            if (existing != null)
                return existing;
            var parts = Split(projectPath);
            var group = MainGroup;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                group = Child(group, parts[i]) ??
                    AddChild(group, string.Join("/", parts.Take(i + 1)), Ns.Make("isa", "PBXGroup", "path", parts[i], "sourceTree", "<group>"));
            }
            var name = parts[^1];
            return AddChild(group, projectPath, Ns.Make("isa", "PBXFileReference", "lastKnownFileType", FileType(name),
                "name", Path.GetFileName(path) == name ? null : name, "path", path, "sourceTree", Tree(sourceTree)));
        }

        public void ReplaceFile(string guid, string path, PBXSourceTree sourceTree)
        {
            var file = Obj(guid);
            if (file == null)
                return;
            var name = DisplayName(guid);
            file["path"] = new NSString(path);
            file["sourceTree"] = new NSString(Tree(sourceTree));
            if (Path.GetFileName(path) != name)
                file["name"] = new NSString(name);
        }

        public void RemoveFile(string guid)
        {
            if (guid == null)
                return;
            var gone = m_Objects.Where(kv => Ns.Str(kv.Value as NSDictionary, "fileRef") == guid).Select(kv => kv.Key).Append(guid).ToHashSet();
            foreach (var obj in m_Objects.Values.OfType<NSDictionary>())
            {
                foreach (var key in new[] { "children", "files" })
                {
                    if (obj.TryGetValue(key, out var v) && v is NSArray list)
                    {
                        foreach (var item in list.Where(i => gone.Contains(i.ToString())).ToList())
                            list.Remove(item);
                    }
                }
            }
            foreach (var g in gone)
                m_Objects.Remove(g);
        }

        public List<string> GetGroupChildrenFiles(string groupProjectPath) =>
            Ns.Guids(Obj(FindByProjectPath(groupProjectPath)), "children").Where(c => Isa(c) != "PBXGroup").Select(DisplayName).ToList();

        IEnumerable<string> FilesUnder(string group, string prefix) => Ns.Guids(Obj(group), "children")
            .SelectMany(c => Isa(c) == "PBXGroup" ? FilesUnder(c, prefix + DisplayName(c) + "/") : new[] { prefix + DisplayName(c) });

        public List<string> GetGroupChildrenFilesRefs(string groupProjectPath) =>
            FilesUnder(FindByProjectPath(groupProjectPath), string.Concat(Split(groupProjectPath).Select(p => p + "/"))).ToList();

        public List<string> GetFileRefsByProjectPaths(IEnumerable<string> projectPaths) => projectPaths.Where(p => FindFileGuidByProjectPath(p) != null).ToList();

        public PBXGroupData GroupsGetMainGroup() => GroupsGet(MainGroup);

        public PBXGroupData GroupsGet(string guid) => Wrap<PBXGroupData>(guid, "PBXGroup");

        public PBXFileReferenceData FileRefsGet(string guid) => Wrap<PBXFileReferenceData>(guid, "PBXFileReference");

        public PBXBuildFileData BuildFilesGet(string guid) => Wrap<PBXBuildFileData>(guid, "PBXBuildFile");

        // build phases

        List<string> Phases(string target, string isa) => Ns.Guids(Obj(target), "buildPhases").Where(p => Isa(p) == isa).ToList();

        string NewPhase(string target, int index, params string[] keysAndValues)
        {
            var phase = Ns.Make(keysAndValues.Concat(new[] { "buildActionMask", "2147483647", "runOnlyForDeploymentPostprocessing", "0" }).ToArray());
            phase["files"] = new NSArray();
            var guid = AddObject($"{target}:{Ns.Str(phase, "name")}", phase);
            var phases = Ns.Arr(Obj(target), "buildPhases");
            phases.Insert(index < 0 ? phases.Count : index, new NSString(guid));
            return guid;
        }

        string Phase(string target, string isa) => Phases(target, isa).FirstOrDefault() ?? NewPhase(target, -1, "isa", isa);

        internal PBXBuildFileData FindBuildFile(string phase, string fileGuid) =>
            Ns.Guids(Obj(phase), "files").Select(BuildFilesGet).FirstOrDefault(b => b != null && b.fileRef == fileGuid);

        internal PBXBuildFileData AddBuildFile(string phase, string fileGuid)
        {
            var guid = AddObject($"{fileGuid}:{phase}", Ns.Make("isa", "PBXBuildFile", "fileRef", fileGuid));
            Ns.Arr(Obj(phase), "files").Add(new NSString(guid));
            return BuildFilesGet(guid);
        }

        public void AddFileToBuildWithFlags(string targetGuid, string fileGuid, string compileFlags)
        {
            s_FileTypes.TryGetValue(Path.GetExtension(DisplayName(fileGuid)).ToLowerInvariant(), out var type);
            var isa = type.phase switch
            {
                's' => "PBXSourcesBuildPhase",
                'f' => "PBXFrameworksBuildPhase",
                'r' => "PBXResourcesBuildPhase",
                _ => null
            };
            if (isa == null)
                return;
            var phase = Phase(targetGuid, isa);
            (FindBuildFile(phase, fileGuid) ?? AddBuildFile(phase, fileGuid)).SetCompileFlags(compileFlags);
        }

        public PBXBuildFileData BuildFilesGetForSourceFile(string targetGuid, string fileGuid) =>
            Ns.Guids(Obj(targetGuid), "buildPhases").Select(p => FindBuildFile(p, fileGuid)).FirstOrDefault(b => b != null);

        public void AddFrameworkToProject(string targetGuid, string framework, bool weak)
        {
            var path = (framework.EndsWith(".framework") ? "System/Library/Frameworks/" : "usr/lib/") + framework;
            var fileGuid = m_Objects.Keys.FirstOrDefault(g => Isa(g) == "PBXFileReference" && Ns.Str(Obj(g), "path") == path)
                ?? AddFile(path, "Frameworks/" + framework, PBXSourceTree.Sdk);
            var phase = Phase(targetGuid, "PBXFrameworksBuildPhase");
            (FindBuildFile(phase, fileGuid) ?? AddBuildFile(phase, fileGuid)).SetAttribute("Weak", weak);
        }

        public void RemoveFrameworkFromProject(string targetGuid, string framework)
        {
            foreach (var phase in Phases(targetGuid, "PBXFrameworksBuildPhase"))
            {
                foreach (var buildFile in Ns.Guids(Obj(phase), "files").Where(b => DisplayName(Ns.Str(Obj(b), "fileRef")) == framework))
                {
                    Ns.Arr(Obj(phase), "files").Remove(new NSString(buildFile));
                    m_Objects.Remove(buildFile);
                }
            }
        }

        public PBXObjectSection<PBXCopyFilesBuildPhaseData> copyFiles => new(g => Wrap<PBXCopyFilesBuildPhaseData>(g, "PBXCopyFilesBuildPhase"));

        public string AddCopyFilesBuildPhase(string targetGuid, string name, string dstPath, string subfolderSpec) =>
            Phases(targetGuid, "PBXCopyFilesBuildPhase").FirstOrDefault(p => Ns.Str(Obj(p), "name") == name)
            ?? NewPhase(targetGuid, -1, "isa", "PBXCopyFilesBuildPhase", "name", name, "dstPath", dstPath, "dstSubfolderSpec", subfolderSpec);

        public PBXBuildFileData FindFrameworkByFileGuid(PBXCopyFilesBuildPhaseData phase, string fileGuid) => FindBuildFile(phase.guid, fileGuid);

        public void BuildFilesAdd(string targetGuid, PBXBuildFileData buildFile) => m_Objects[buildFile.guid] = buildFile.m_Dict;

        public string AddShellScriptBuildPhase(string targetGuid, string name, string shellPath, string shellScript, List<string> inputPaths = null) =>
            InsertShellScriptBuildPhase(-1, targetGuid, name, shellPath, shellScript, inputPaths);

        public string InsertShellScriptBuildPhase(int index, string targetGuid, string name, string shellPath, string shellScript, List<string> inputPaths = null)
        {
            var guid = NewPhase(targetGuid, index, "isa", "PBXShellScriptBuildPhase", "name", name, "shellPath", shellPath, "shellScript", shellScript);
            Obj(guid)["inputPaths"] = Ns.Array(inputPaths ?? new List<string>());
            Obj(guid)["outputPaths"] = new NSArray();
            return guid;
        }

        public string ShellScriptByName(string targetGuid, string name) =>
            Phases(targetGuid, "PBXShellScriptBuildPhase").FirstOrDefault(p => Ns.Str(Obj(p), "name") == name);

        public string GetShellScriptBuildPhaseForTarget(string targetGuid, string name, string shellPath, string shellScript) =>
            Phases(targetGuid, "PBXShellScriptBuildPhase").FirstOrDefault(p => (name == null || Ns.Str(Obj(p), "name") == name)
                && Ns.Str(Obj(p), "shellPath") == shellPath && Ns.Str(Obj(p), "shellScript") == shellScript);
    }
}
