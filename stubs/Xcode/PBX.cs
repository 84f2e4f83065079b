// Stands in for Unity's Xcode API: the objects of a project.pbxproj (views over plist-cil dictionaries) and their GUIDs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Claunia.PropertyList;

namespace UnityEditor.iOS.Xcode.PBX
{
    public enum PBXSourceTree
    {
        Absolute,
        Group,
        Source,
        Sdk
    }

    public static class PBXGUID
    {
        static Func<string, string> s_Generator = DefaultGuidGenerator;

        public static void SetGuidGenerator(Func<string, string> generator) => s_Generator = generator;

        public static string DefaultGuidGenerator(string seed) => Guid.NewGuid().ToString("N").Substring(0, 24).ToUpperInvariant();

        internal static string Generate(string seed) => s_Generator(seed);
    }

    static class Ns
    {
        internal static string Str(NSDictionary d, string key) => d != null && d.TryGetValue(key, out var v) ? v.ToString() : null;

        internal static List<string> Guids(NSDictionary d, string key) => d != null && d.TryGetValue(key, out var v) && v is NSArray a ? a.Select(o => o.ToString()).ToList() : new List<string>();

        internal static NSArray Arr(NSDictionary d, string key) => d.TryGetValue(key, out var v) ? (NSArray)v : (NSArray)(d[key] = new NSArray());

        internal static NSDictionary Dict(NSDictionary d, string key) => d.TryGetValue(key, out var v) ? (NSDictionary)v : (NSDictionary)(d[key] = new NSDictionary());

        internal static NSArray Array(IEnumerable<string> items) => new NSArray(items.Select(i => (NSObject)new NSString(i)).ToArray());

        internal static NSDictionary Make(params string[] keysAndValues)
        {
            var d = new NSDictionary();
            for (int i = 0; i < keysAndValues.Length; i += 2)
            {
                if (keysAndValues[i + 1] != null)
                    d[keysAndValues[i]] = new NSString(keysAndValues[i + 1]);
            }
            return d;
        }
    }

    public class GUIDList : IEnumerable<string>
    {
        internal readonly NSArray m_Array;

        public GUIDList() : this(new List<string>())
        {
        }

        public GUIDList(List<string> guids) => m_Array = Ns.Array(guids);

        internal GUIDList(NSArray array) => m_Array = array;

        public void AddGUID(string guid) => m_Array.Add(new NSString(guid));

        public IEnumerator<string> GetEnumerator() => m_Array.Select(o => o.ToString()).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PBXObjectData
    {
        public string guid;
        internal NSDictionary m_Dict;

        internal string Get(string key) => Ns.Str(m_Dict, key);
    }

    public class PBXGroupData : PBXObjectData
    {
        public string name => Get("name");
        public string path => Get("path");

        public GUIDList children
        {
            get => new GUIDList(Ns.Arr(m_Dict, "children"));
            set => m_Dict["children"] = value.m_Array;
        }
    }

    public class PBXFileReferenceData : PBXObjectData
    {
        public string name => Get("name");
        public string path => Get("path");
    }

    public class PBXCopyFilesBuildPhaseData : PBXObjectData
    {
        public GUIDList files => new GUIDList(Ns.Arr(m_Dict, "files"));
    }

    public class PBXBuildFileData : PBXObjectData
    {
        public string fileRef => Get("fileRef");

        public bool codeSignOnCopy
        {
            get => Attributes().Contains("CodeSignOnCopy");
            set => SetAttribute("CodeSignOnCopy", value);
        }

        public static PBXBuildFileData CreateFromFile(string guidSource, string fileGuid, bool weak, string compileFlags)
        {
            var data = new PBXBuildFileData
            {
                guid = PBXGUID.Generate($"PBXBuildFile:{guidSource}:{fileGuid}"),
                m_Dict = Ns.Make("isa", "PBXBuildFile", "fileRef", fileGuid)
            };
            data.SetAttribute("Weak", weak);
            data.SetCompileFlags(compileFlags);
            return data;
        }

        public void SetCompileFlags(string flags) => SetSetting("COMPILER_FLAGS", string.IsNullOrEmpty(flags) ? null : new NSString(flags));

        internal void SetAttribute(string attribute, bool on)
        {
            var list = Attributes().Where(a => a != attribute).ToList();
            if (on)
                list.Add(attribute);
            SetSetting("ATTRIBUTES", list.Count == 0 ? null : Ns.Array(list));
        }

        List<string> Attributes() => m_Dict.TryGetValue("settings", out var s) ? Ns.Guids((NSDictionary)s, "ATTRIBUTES") : new List<string>();

        void SetSetting(string key, NSObject value)
        {
            var settings = m_Dict.TryGetValue("settings", out var s) ? (NSDictionary)s : new NSDictionary();
            if (value == null)
                settings.Remove(key);
            else
                settings[key] = value;
            if (settings.Count == 0)
                m_Dict.Remove("settings");
            else
                m_Dict["settings"] = settings;
        }
    }

    public class PBXObjectSection<T> where T : PBXObjectData
    {
        readonly Func<string, T> m_Get;

        internal PBXObjectSection(Func<string, T> get) => m_Get = get;

        public T this[string guid] => m_Get(guid);
    }
}

namespace UnityEditor.iOS.Xcode.Extensions
{
    using UnityEditor.iOS.Xcode.PBX;

    public static class PBXProjectExtensions
    {
        public static void AddFileToEmbedFrameworks(this PBXProject proj, string mainTargetGuid, string fileGuid, string frameworkTargetGuid)
        {
            var phase = proj.AddCopyFilesBuildPhase(mainTargetGuid, "Embed Frameworks", "", "10");
            if (proj.FindBuildFile(phase, fileGuid) != null)
                return;
            var data = proj.AddBuildFile(phase, fileGuid);
            data.SetAttribute("CodeSignOnCopy", true);
            data.SetAttribute("RemoveHeadersOnCopy", true);
        }

        public static void AddExternalProjectDependency(this PBXProject proj, string path, string projectName, PBXSourceTree sourceTree)
        {
            var fileRef = proj.AddFile(path, projectName, sourceTree);
            var refs = Ns.Arr(proj.Project, "projectReferences");
            if (refs.OfType<NSDictionary>().Any(r => Ns.Str(r, "ProjectRef") == fileRef))
                return;
            var products = Ns.Make("isa", "PBXGroup", "name", "Products", "sourceTree", "<group>");
            products["children"] = new NSArray();
            refs.Add(Ns.Make("ProductGroup", proj.AddObject(projectName, products), "ProjectRef", fileRef));
        }
    }
}
