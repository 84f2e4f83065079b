// Stands in for Unity's Xcode API (PlistDocument, JsonDocument, ProjectCapabilityManager): XML property lists over plist-cil, Xcode's JSON files, entitlements.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Claunia.PropertyList;
using Newtonsoft.Json;

namespace UnityEditor.iOS.Xcode
{
    public class PlistElement
    {
    }

    public class PlistElementString : PlistElement
    {
        public string value;

        public PlistElementString(string v) => value = v;
    }

    public class PlistElementInteger : PlistElement
    {
        public int value;

        public PlistElementInteger(int v) => value = v;
    }

    public class PlistElementBoolean : PlistElement
    {
        public bool value;

        public PlistElementBoolean(bool v) => value = v;
    }

    class PlistElementOther : PlistElement
    {
        internal NSObject m_Value;
    }

    public class PlistElementArray : PlistElement
    {
        public List<PlistElement> values = new List<PlistElement>();

        public void AddString(string value) => values.Add(new PlistElementString(value));

        public PlistElementDict AddDict()
        {
            var dict = new PlistElementDict();
            values.Add(dict);
            return dict;
        }
    }

    public class PlistElementDict : PlistElement
    {
        /// <summary>
        /// Keeps keys in insertion order, unlike Unity, which stores them in a SortedDictionary and
        /// so writes them sorted.
        /// </summary>
        public OrderedDictionary<string, PlistElement> values = new OrderedDictionary<string, PlistElement>();

        public PlistElement this[string key]
        {
            get => values.TryGetValue(key, out var v) ? v : null;
            set => values[key] = value;
        }

        public void SetString(string key, string value) => values[key] = new PlistElementString(value);

        public void SetInteger(string key, int value) => values[key] = new PlistElementInteger(value);

        public void SetBoolean(string key, bool value) => values[key] = new PlistElementBoolean(value);

        public PlistElementArray CreateArray(string key)
        {
            var array = new PlistElementArray();
            values[key] = array;
            return array;
        }

        public PlistElementDict CreateDict(string key)
        {
            var dict = new PlistElementDict();
            values[key] = dict;
            return dict;
        }
    }

    public class PlistDocument
    {
        public PlistElementDict root = new PlistElementDict();

        public void ReadFromFile(string path) => ReadFromString(File.ReadAllText(path));

        public void ReadFromString(string text) => root = (PlistElementDict)FromNS(XmlPropertyListParser.ParseString(text));

        public string WriteToString() => ToNS(root).ToXmlPropertyList();

        static PlistElement FromNS(NSObject o)
        {
            switch (o)
            {
                case NSString s:
                    return new PlistElementString(s.Content);
                case NSNumber n when n.isBoolean():
                    return new PlistElementBoolean(n.ToBool());
                case NSNumber n when n.isInteger():
                    return new PlistElementInteger(n.ToInt());
                case NSArray a:
                    return new PlistElementArray { values = a.Select(FromNS).ToList() };
                case NSDictionary d:
                    var dict = new PlistElementDict();
                    foreach (var kv in d)
                        dict.values[kv.Key] = FromNS(kv.Value);
                    return dict;
                // Reals, dates and data stay wrapped in an internal element and are written back
                // unchanged, unlike Unity, which exposes reals and dates as PlistElementReal and
                // PlistElementDate.
                default:
                    return new PlistElementOther { m_Value = o };
            }
        }

        static NSObject ToNS(PlistElement e)
        {
            switch (e)
            {
                case PlistElementString s:
                    return new NSString(s.value);
                case PlistElementInteger i:
                    return new NSNumber(i.value);
                case PlistElementBoolean b:
                    return new NSNumber(b.value);
                case PlistElementArray a:
                    return new NSArray(a.values.Select(ToNS).ToArray());
                case PlistElementDict d:
                    var dict = new NSDictionary();
                    foreach (var kv in d.values)
                        dict[kv.Key] = ToNS(kv.Value);
                    return dict;
                default:
                    return ((PlistElementOther)e).m_Value;
            }
        }
    }

    public class JsonElementArray
    {
        internal readonly List<object> m_Values = new List<object>();

        public JsonElementDict AddDict()
        {
            var dict = new JsonElementDict();
            m_Values.Add(dict);
            return dict;
        }
    }

    public class JsonElementDict
    {
        internal readonly OrderedDictionary<string, object> m_Values = new OrderedDictionary<string, object>();

        public void SetString(string key, string value) => m_Values[key] = value;

        public void SetInteger(string key, int value) => m_Values[key] = value;

        public void SetBoolean(string key, bool value) => m_Values[key] = value;

        public JsonElementArray CreateArray(string key)
        {
            var array = new JsonElementArray();
            m_Values[key] = array;
            return array;
        }

        public JsonElementDict CreateDict(string key)
        {
            var dict = new JsonElementDict();
            m_Values[key] = dict;
            return dict;
        }
    }

    public class JsonDocument
    {
        public JsonElementDict root = new JsonElementDict();
        public string indentString = "  ";

        public string WriteToString() => Write(root, "") + "\n";

        string Write(object value, string indent) => value switch
        {
            JsonElementDict d => Block("{", "}", d.m_Values.Select(kv => $"{JsonConvert.ToString(kv.Key)} : {Write(kv.Value, indent + indentString)}"), indent),
            JsonElementArray a => Block("[", "]", a.m_Values.Select(v => Write(v, indent + indentString)), indent),
            string s => JsonConvert.ToString(s),
            bool b => b ? "true" : "false",
            _ => Convert.ToString(value, CultureInfo.InvariantCulture)
        };

        string Block(string open, string close, IEnumerable<string> items, string indent)
        {
            var lines = items.Select(i => indent + indentString + i).ToList();
            return lines.Count == 0 ? open + close : $"{open}\n{string.Join(",\n", lines)}\n{indent}{close}";
        }
    }

    public class ProjectCapabilityManager
    {
        readonly PBXProject m_Project;
        readonly string m_EntitlementFilePath;
        readonly string m_TargetGuid;

        public PlistDocument Entitlements { get; private set; }

        /// <summary>
        /// Takes an already loaded project, where Unity's constructor takes a project file path.
        /// There is no WriteToFile here, unlike Unity, so entitlements exist only in the
        /// Entitlements document until a caller writes them out.
        /// </summary>
        public ProjectCapabilityManager(PBXProject project, string entitlementFilePath, string targetGuid)
        {
            m_Project = project;
            m_EntitlementFilePath = entitlementFilePath;
            m_TargetGuid = targetGuid;
        }

        PlistElementDict EntitlementsRoot()
        {
            if (Entitlements == null)
            {
                Entitlements = new PlistDocument();
                var existing = m_Project.m_ProjectFolder == null ? null : Path.Combine(m_Project.m_ProjectFolder, m_EntitlementFilePath);
                if (File.Exists(existing))
                    Entitlements.ReadFromFile(existing);
                m_Project.SetBuildProperty(m_TargetGuid, "CODE_SIGN_ENTITLEMENTS", m_EntitlementFilePath);
            }
            return Entitlements.root;
        }

        public void AddPushNotifications(bool development) => EntitlementsRoot().SetString("aps-environment", development ? "development" : "production");

        public void AddGameCenter()
        {
            EntitlementsRoot().SetBoolean("com.apple.developer.game-center", true);
            m_Project.AddFrameworkToProject(m_TargetGuid, "GameKit.framework", false);
        }
    }

    public static class GameCenterInfo
    {
        public const string Key = "UIRequiredDeviceCapabilities";
        public const string Value = "gamekit";
    }
}
