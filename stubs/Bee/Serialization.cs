// Stand-in for Bee's serialization and common data: the editor's data is one JSON file a type, named after the type.
using System;
using System.Collections.Generic;
using System.Linq;
using NiceIO;
using Newtonsoft.Json;

namespace Bee.Serialization
{
    public class ObjectsFromDisk
    {
        readonly NPath[] m_Files;
        readonly Dictionary<Type, object> m_Objects = new Dictionary<Type, object>();

        public ObjectsFromDisk(IEnumerable<NPath> files)
        {
            m_Files = files.ToArray();
        }

        public T Get<T>()
        {
            if (!m_Objects.TryGetValue(typeof(T), out var obj))
            {
                var file = m_Files.FirstOrDefault(f => f.FileNameWithoutExtension == typeof(T).Name)
                    ?? throw new ArgumentException($"No data file {typeof(T).Name}.json was given");
                m_Objects[typeof(T)] = obj = JsonConvert.DeserializeObject<T>(file.ReadAllText());
            }
            return (T)obj;
        }
    }
}

namespace BeeBuildProgramCommon.Data
{
    public class ConfigurationData
    {
        public string UnityVersion;
        public VersionNumbers UnityVersionNumeric;
        public bool Batchmode;
        public string UnitySourceCodePath;
        public NPath EditorContentsPath;
        public NPath Il2CppDir;

        public struct VersionNumbers
        {
            public int Major;
            public int Minor;
            public int Release;
        }
    }
}
