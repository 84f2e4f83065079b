// Stand-in for IL2CPP's API and build logic types, and for its conversion step: one C++ file a managed assembly and the metadata file.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using NiceIO;

namespace Unity.IL2CPP.Api
{
    public enum BuildConfiguration
    {
        Debug,
        Release
    }
}

namespace Unity.IL2CPP.Bee.BuildLogic
{
    public class PlatformBuildLogic
    {
    }

    public class EnvironmentData
    {
    }
}

namespace Unity.IL2CPP.Bee.IL2CPPExeCompileCppBuildProgram.Data
{
    public class Il2CppConfig
    {
        public bool AllowDebugging;
        public bool GcWBarrierValidation;
        public bool GcIncremental;
    }
}

namespace Unity.IL2CPP
{
    public static class Il2CppConversion
    {
        public static NPath[] ConvertToCpp(IEnumerable<NPath> assemblies, NPath generatedCppDir, NPath metadataFile)
        {
            Directory.CreateDirectory(generatedCppDir.ToString());
            Directory.CreateDirectory(metadataFile.Parent.ToString());
            var sources = new List<NPath>();
            var metadata = new List<string>();
            foreach (var assemblyPath in assemblies)
            {
                using var assembly = AssemblyDefinition.ReadAssembly(assemblyPath.ToString());
                var types = assembly.MainModule.GetTypes().Where(t => t.Name != "<Module>").ToArray();
                var cpp = generatedCppDir.Combine($"{assembly.Name.Name}.cpp");
                // Writes only a forward struct declaration per type, unlike IL2CPP, which emits
                // full C++ code. The metadata file is plain text rather than IL2CPP's binary
                // format.
                File.WriteAllLines(cpp.ToString(), new[] { "#include \"il2cpp-config.h\"", "" }.Concat(types.Select(t => $"struct {t.FullName.Replace('.', '_').Replace('/', '_')};")));
                sources.Add(cpp);
                metadata.Add(assembly.Name.Name);
                metadata.AddRange(types.Select(t => "  " + t.FullName));
            }
            File.WriteAllLines(metadataFile.ToString(), metadata);
            return sources.ToArray();
        }
    }
}
