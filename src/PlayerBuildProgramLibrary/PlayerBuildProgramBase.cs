/*
 * Abstract base for a platform player build. A subclass supplies the paths, names and copy hooks,
 * while the base reads its configuration objects from the data files passed at construction.
 * SetupPlayerBuild is a lazy sequence that copies data and plugins, then runs the linker and
 * records its used-types list for feature checks. SetupIl2CppIdeCommandLine builds the il2cpp
 * options and converts the managed assemblies to C++. GetIl2CppBuildScript turns those options
 * into a shell snippet for Xcode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using Bee.Serialization;
using BeeBuildProgramCommon.Data;
using NiceIO;
using PlayerBuildProgramLibrary.Data;
using Unity.IL2CPP;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee.BuildLogic;
using Unity.IL2CPP.Bee.IL2CPPExeCompileCppBuildProgram.Data;
using Unity.Linker;

namespace PlayerBuildProgramLibrary
{
    public abstract class PlayerBuildProgramBase : IDisposable
    {
        /// <summary>
        /// Every config property below looks its object up here on each access, so they work only
        /// until Dispose clears the input data.
        /// </summary>
        protected readonly BuildContext m_Context;
        protected readonly NPath m_Artifacts;
        /// <summary>
        /// Stays empty until enumeration of SetupPlayerBuild passes the linker run. It then holds
        /// that run's used-types file.
        /// </summary>
        protected IEnumerable<NPath> m_FeaturesCheckedList = new NPath[0];

        public class BuildContext
        {
            public ObjectsFromDisk InputData;
        }

        protected PlayerBuildProgramBase(string[] args)
        {
            m_Context = new BuildContext { InputData = new ObjectsFromDisk(args.ToNPaths()) };
            // The path is relative, so it resolves against the current directory. The constructor
            // also calls the abstract ArtifactsSubFolderName, so an override runs before the
            // subclass constructor body and must not rely on that subclass's fields.
            m_Artifacts = $"Temp/PlayerBuildProgram/{ArtifactsSubFolderName}";
        }

        public static void EmitWarning(string message) => Console.WriteLine($"warning: {message}");

        /// <summary>
        /// SetupPlayerBuild is an iterator, so nothing happens until it is enumerated. ToArray
        /// drives every step, including the final linker run.
        /// </summary>
        public void RunBuildProgram() => SetupPlayerBuild().ToArray();

        /// <summary>
        /// After this, the config properties must not be read.
        /// </summary>
        public void Dispose() => m_Context.InputData = null;

        protected PlayerBuildConfig PlayerBuildConfig => m_Context.InputData.Get<PlayerBuildConfig>();
        protected Il2CppConfig Il2CppConfig => m_Context.InputData.Get<Il2CppConfig>();
        protected ConfigurationData EditorConfig => m_Context.InputData.Get<ConfigurationData>();

        protected NPath DestinationPath => PlayerBuildConfig.DestinationPath;
        protected NPath PlatformBuildTargetDir => PlayerBuildConfig.PlayerPackage;
        protected NPath LinkerToEditorData => $"{m_Artifacts}/UnityLinkerToEditorData.json";
        /// <summary>
        /// Both the linker and the C++ conversion take the .dll files from this staging folder.
        /// </summary>
        NPath ManagedAssembliesDir => $"{PlayerBuildConfig.StagingArea}/Data/Managed";

        protected abstract NPath PlayerDataDir { get; }
        protected abstract NPath PlayerLibDir { get; }
        protected abstract NPath PlayerPluginsDir { get; }
        protected abstract NPath GeneratedCodeLibraryExtension { get; }
        protected abstract string StreamingAssetsFolderName { get; }
        protected abstract PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data);
        protected abstract string Il2CppPlatformName { get; }
        protected abstract string LinkerArchitecture { get; }
        protected abstract NPath BurstPluginSourcePath { get; }
        protected abstract bool SupportsEngineStripping { get; }
        protected abstract string ArtifactsSubFolderName { get; }
        protected abstract string[] AdditionalCppFilesForIl2Cpp { get; }
        protected abstract FeatureChecks FeatureChecks { get; }
        protected abstract string[] GetPlatformLinkXmls();
        protected abstract string GameAssemblyName { get; }
        protected abstract NPath ExternalLibIl2Cpp { get; }
        protected abstract NPath BaseLibDir { get; }
        protected abstract BuildConfiguration Il2CppConfigForXcodeRelease { get; }
        protected abstract IEnumerable<NPath> SetupCopyPlugin(NPath pluginPath, NPath pluginDest, Plugin plugin);

        public virtual IEnumerable<NPath> SetupPlayerBuild()
        {
            foreach (var file in FilesHelper.SetupCopyOfExistingFilesInDirectory(PlayerDataDir, $"{PlayerBuildConfig.StagingArea}/Data"))
                yield return file;
            foreach (var file in FilesHelper.SetupCopyOfExistingFilesInDirectory(PlayerDataDir.Combine(StreamingAssetsFolderName), "Assets/StreamingAssets"))
                yield return file;
            // The destination keeps the plugin's whole asset path. For example,
            // Assets/Plugins/a.mm ends up at <PlayerPluginsDir>/Assets/Plugins/a.mm.
            foreach (var plugin in PlayerBuildConfig.Plugins)
            foreach (var file in SetupCopyPlugin(plugin.AssetPath, PlayerPluginsDir.Combine(plugin.AssetPath), plugin))
                yield return file;
            // Burst plugins are flattened to their file name and passed with a null Plugin, so
            // every SetupCopyPlugin override must accept null here.
            foreach (var burstPlugin in BurstPluginSourcePath.FilesIfExists("*"))
            foreach (var file in SetupCopyPlugin(burstPlugin, PlayerPluginsDir.Combine(burstPlugin.FileName), null))
                yield return file;

            NPath usedTypesAndMembers = $"{m_Artifacts}/UsedTypesAndMembers.txt";
            UnityLinker.Run(ManagedAssembliesDir.FilesIfExists("*.dll"), usedTypesAndMembers, LinkerToEditorData, LinkerArchitecture, SupportsEngineStripping, GetPlatformLinkXmls());
            // Assigned only after the linker has run, so a partly enumerated sequence leaves the
            // empty list.
            m_FeaturesCheckedList = new[] { usedTypesAndMembers };
            yield return LinkerToEditorData;
        }

        /// <summary>
        /// The default fills only the output path. Overrides can add defines or a profiler file,
        /// and SetupIl2CppIdeCommandLine turns those into flags.
        /// </summary>
        protected virtual Il2CppSetup SetupIl2Cpp(NPath gameAssemblyOutput) => new Il2CppSetup { GameAssemblyOutput = gameAssemblyOutput };

        protected Il2CppOutput SetupIl2CppIdeCommandLine(out List<string> options)
        {
            // The Xcode variable is left unexpanded here; the shell evaluates it when the build
            // script runs.
            var setup = SetupIl2Cpp($"$CONFIGURATION_BUILD_DIR/{GameAssemblyName}");
            options = new List<string>
            {
                "--compile-cpp",
                "--libil2cpp-static",
                $"--platform={Il2CppPlatformName}",
                "--generatedcppdir=\"$PROJECT_DIR/Il2CppOutputProject/Source/il2cppOutput\"",
                $"--outputpath=\"{setup.GameAssemblyOutput}\"",
                $"--external-lib-il2cpp={ExternalLibIl2Cpp}",
                $"--baselib-directory=\"{BaseLibDir}\"",
            };
            // Each define gets its own flag. For example, defines {A, B} give
            // --additional-defines=A --additional-defines=B.
            options.AddRange(setup.Il2CppData.CompilationRequest.AdditionalDefines.Select(d => $"--additional-defines={d}"));
            if (setup.Il2CppData.SettingsForConversionAndCompilation.ProfilerOutputFile != null)
                options.Add($"--profiler-output-file=\"{setup.Il2CppData.SettingsForConversionAndCompilation.ProfilerOutputFile}\"");
            options.AddRange(AdditionalCppFilesForIl2Cpp.Select(f => $"--additional-cpp=\"{f}\""));

            NPath metadata = $"{m_Artifacts}/il2cppOutput/Data/Metadata/global-metadata.dat";
            // Conversion runs right away, not lazily, writing under the artifacts folder. The
            // returned paths become the output's source set.
            var sources = Il2CppConversion.ConvertToCpp(ManagedAssembliesDir.FilesIfExists("*.dll"), $"{m_Artifacts}/il2cppOutput/cpp", metadata);
            return new Il2CppOutput
            {
                GeneratedCode = new Il2CppOutput.Code { Sources = new Il2CppOutput.SourceSet(sources) },
                MetadataFiles = new Il2CppOutput.Metadata { Files = new[] { metadata } },
            };
        }

        /// <summary>
        /// Builds two shell lines. The first maps Xcode's Debug configuration to
        /// BuildConfiguration.Debug and any other configuration to Il2CppConfigForXcodeRelease.
        /// Enum values print by name, e.g. IL2CPP_CONFIG=Release. The second line runs il2cpp with
        /// the options joined by spaces.
        /// </summary>
        protected string GetIl2CppBuildScript(string architecture, List<string> options)
        {
            return string.Join("\n", new[]
            {
                $"if [ \"$CONFIGURATION\" = \"Debug\" ]; then IL2CPP_CONFIG={BuildConfiguration.Debug}; else IL2CPP_CONFIG={Il2CppConfigForXcodeRelease}; fi",
                $"\"{EditorConfig.Il2CppDir.MakeAbsolute()}/build/deploy/il2cpp\" --architecture={architecture} --configuration=$IL2CPP_CONFIG {string.Join(" ", options)}",
            });
        }
    }
}
