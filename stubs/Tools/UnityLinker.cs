// Stand-in for UnityLinker: lists the types and members the assemblies reference (one Mono.Cecil full name a line) and reports to the editor.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Newtonsoft.Json;
using NiceIO;

namespace Unity.Linker
{
    public static class UnityLinker
    {
        /// <summary>
        /// Only lists the referenced type and member names and writes a summary. Unlike
        /// UnityLinker, it strips nothing and writes no linked assemblies.
        /// </summary>
        public static void Run(IEnumerable<NPath> assemblies, NPath usedTypesAndMembersFile, NPath editorDataFile, string architecture, bool engineStripping, IEnumerable<string> linkXmls)
        {
            var used = new SortedSet<string>(System.StringComparer.Ordinal);
            var names = new List<string>();
            foreach (var path in assemblies)
            {
                using var assembly = AssemblyDefinition.ReadAssembly(path.ToString());
                names.Add(assembly.Name.Name);
                used.UnionWith(assembly.MainModule.GetTypeReferences().Select(t => t.FullName));
                used.UnionWith(assembly.MainModule.GetMemberReferences().Select(m => m.FullName));
            }
            Directory.CreateDirectory(usedTypesAndMembersFile.Parent.ToString());
            File.WriteAllLines(usedTypesAndMembersFile.ToString(), used);
            File.WriteAllText(editorDataFile.ToString(), JsonConvert.SerializeObject(new
            {
                assemblies = names,
                architecture,
                engineStripping,
                linkXmls = linkXmls.Where(x => File.Exists(x)),
                usedTypesAndMembers = used.Count
            }, Formatting.Indented));
        }
    }
}
