/*
 * Turns the engine's iOS or tvOS Xcode template (the trampoline) into a buildable Xcode project at
 * DestinationPath. It copies the template, libraries, plugins and IL2CPP output, and generates
 * Info.plist, icons, launch screens, entitlements, patched C headers and the run scheme.
 * SetupPlayerBuild chains the setup steps, and each step returns the build output paths it
 * registered. Many steps also add files to one shared iOSXcodeProject model, which is created
 * lazily. The ToArray call forces every earlier step to finish before SetupXCodeProject schedules
 * the project write, and the XcodeProject property refuses access once that write has been set up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Bee.Core;
using Bee.Tools;
using NiceIO;
using PlayerBuildProgramLibrary.Data;
using PlayerBuildProgramLibrary;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee.BuildLogic;
using UnityEditor.iOS;
using UnityEditor.iOS.Xcode;
using UnityEditor.iOS.Xcode.PBX;

/// <summary>
/// Settings come from m_iOSConfig. Feature flags come from FeatureValidator, and the project model
/// comes from XcodeProject; nearly every Setup method reads all three.
/// </summary>
public class iOSPlayerBuildProgram : PlayerBuildProgramBase
{
    /// <summary>
    /// Read once in the constructor from the build context's input data; every platform-specific
    /// choice below branches on it.
    /// </summary>
    iOSPlayerBuildConfig m_iOSConfig;
    /// <summary>
    /// Created on first use by the FeatureValidator property, using the feature list from
    /// FeatureChecks and the base class's checked list.
    /// </summary>
    iOSFeatureValidator m_FeatureValidator;
    /// <summary>
    /// Created on first use by the XcodeProject property. SetupIl2CppSources reads this field
    /// directly, so the property must already have been touched by then. SetupTrampoline does this
    /// when SetupPlayerBuild builds its chain, because SetupTrampoline is not an iterator and its
    /// AddProjectFile calls run at once.
    /// </summary>
    iOSXcodeProject m_XcodeProject;

    /// <summary>
    /// Writes each byte as two uppercase hex digits, so {0x0A, 0xFF} becomes "0AFF". The capacity
    /// of 24 fits exactly the 12 bytes produced by MD5GUIDGenerator.
    /// </summary>
    public static string ByteArrayToString(byte[] ba)
    {
        return ba.Aggregate(new StringBuilder(24), (sb, b) => sb.Append(b.ToString("X2")), sb => sb.ToString());
    }

    /// <summary>
    /// Used as the PBX object id generator. A null path falls back to the library default; any
    /// other path always maps to the same id.
    /// </summary>
    string MD5GUIDGenerator(string path)
    {
        if (path == null)
            return PBXGUID.DefaultGuidGenerator(path);

        // Keeps the first 12 of the 16 MD5 bytes, giving 24 hex characters, the length of an Xcode
        // project object id. Hashing the path makes the ids of regenerated projects line up with
        // those of earlier builds.
        return ByteArrayToString(MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(path)).Take(12).ToArray());
    }

    public iOSPlayerBuildProgram(string[] args) : base(args)
    {
        m_iOSConfig = m_Context.InputData.Get<iOSPlayerBuildConfig>();
        // Installs the path-hash generator through PBXGUID's static setter, so later id requests
        // made through PBXGUID use it instead of the default.
        PBXGUID.SetGuidGenerator(MD5GUIDGenerator);
    }

    /// <summary>
    /// The player's data folder sits beside the Xcode project, in Data under the destination;
    /// PlayerDataDir points the base class there.
    /// </summary>
    NPath ContentsPath => $"{DestinationPath}/Data";

    protected override NPath PlayerDataDir { get { return ContentsPath; } }
    protected override NPath PlayerLibDir { get { return DestinationPath.Parent; } }

    protected override NPath PlayerPluginsDir { get { return new NPath(""); } }

    protected override NPath GeneratedCodeLibraryExtension { get { return new NPath(".so"); } }

    protected override string StreamingAssetsFolderName { get { return "Raw"; } }

    /// <summary>
    /// This platform supplies no IL2CPP platform build logic; the IL2CPP build is driven from an
    /// Xcode shell script phase in SetupIl2CppSources instead.
    /// </summary>
    protected override Unity.IL2CPP.Bee.BuildLogic.PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data) => null;
    /// <summary>
    /// Selects the IL2CPP platform name from the tvOS flag alone, so simulator and device builds
    /// share it.
    /// </summary>
    protected override string Il2CppPlatformName => m_iOSConfig.TvOSEnabled ? "AppleTV" : "iOS";

    protected override string LinkerArchitecture => "x64";

    protected override NPath BurstPluginSourcePath => new NPath("Temp/StagingArea/Data/Plugins");

    /// <summary>
    /// Engine stripping is turned off for simulator builds, which link the player as a dynamic
    /// library (see PlayerLibExtension).
    /// </summary>
    protected override bool SupportsEngineStripping => !m_iOSConfig.Simulator;

    protected override string ArtifactsSubFolderName => "iOS";
    protected override string[] AdditionalCppFilesForIl2Cpp => Array.Empty<string>();

    protected override FeatureChecks FeatureChecks => new iOSFeatureChecks(m_iOSConfig);

    protected override string[] GetPlatformLinkXmls()
    {
        // IL2CPP link.xml shipped with the platform build target, passed to the base class for
        // managed code stripping.
        return new[] { $"{PlatformBuildTargetDir}/il2cpp/ios_il2cpp_link.xml" };
    }

    protected override string GameAssemblyName => "libGameAssembly.a";

    /// <summary>
    /// The path is wrapped in literal double quotes and uses Xcode's $PROJECT_DIR variable. Xcode
    /// therefore expands it at build time, and a project path containing spaces stays one argument.
    /// </summary>
    protected override NPath ExternalLibIl2Cpp => new NPath(@"""$PROJECT_DIR/Libraries/libil2cpp.a""");
    /// <summary>
    /// The template project inside the trampoline; DstProject is where the generated project is
    /// written.
    /// </summary>
    NPath SrcProject => new(m_iOSConfig.EditorTrampoline + "/Unity-iPhone.xcodeproj");
    NPath DstProject => new NPath($"{DestinationPath}/Unity-iPhone.xcodeproj");

    /// <summary>
    /// Also an Xcode build variable, so library paths stay relative to wherever the exported
    /// project lives.
    /// </summary>
    protected override NPath BaseLibDir { get { return new NPath("$PROJECT_DIR/Libraries"); } }

    protected override BuildConfiguration Il2CppConfigForXcodeRelease => BuildConfiguration.Release;

    /// <summary>
    /// Lazily built and cached. It must not be read before FeatureChecks can supply its feature
    /// list.
    /// </summary>
    iOSFeatureValidator FeatureValidator => m_FeatureValidator ?? (m_FeatureValidator = new iOSFeatureValidator(FeatureChecks.Features, m_FeaturesCheckedList));
    /// <summary>
    /// Every project edit must happen before SetupXCodeProject calls SetupWriteProject; after that
    /// the getter throws rather than hand out a model whose changes would never be written.
    /// </summary>
    iOSXcodeProject XcodeProject
    {
        get
        {
            if (m_XcodeProject?.DidWriteProject ?? false)
                throw new InvalidOperationException("Trying to access xcode project after setting up writing of the project");
            // Without append mode, or when no project exists at the destination yet, the model is
            // loaded from the trampoline template. Otherwise the existing exported project is
            // loaded, so changes made there are kept. The result is cached for all later calls.
            return m_XcodeProject ?? (m_XcodeProject = !m_iOSConfig.AppendMode || !DstProject.Exists() ? new iOSXcodeProject(SrcProject, false) : new iOSXcodeProject(DstProject, true));
        }
    }

    /// <summary>
    /// Registers the file in the Xcode project and then sets up the copy or symlink that puts it on
    /// disk. It returns the build target path, or null when nothing is produced on disk.
    /// </summary>
    NPath SetupTargetForInludedFile(IncludedFile file)
    {
        // Project registration happens before the null check, so a file with no source is still
        // listed in the project even though nothing is copied. The tvOS UnityImages.xcassets entry
        // and the IUnity graphics headers rely on this.
        XcodeProject.AddFile(file, m_iOSConfig.SymlinkSources, DestinationPath);

        if (file.sourcePath == null)
            return null;

        // A file is copied when it asks for no symlink or when source symlinking is switched off
        // in the config. Symlinking needs both conditions to allow it.
        if (file.symlinkType == SymlinkType.None || !m_iOSConfig.SymlinkSources)
        {
            if (file.sourcePath.DirectoryExists())
            {
                // Copies every file of the source directory into the destination path.
                var paths = FilesHelper.SetupCopyOfExistingFilesInDirectory($"{DestinationPath}/{file.destinationPath}", file.sourcePath)
                    .ToArray();
                // Only the first copied path is returned. The other copies are attached to it as
                // lenient dependencies, so building that one target also builds the rest of the
                // directory.
                Backend.Current.AddDependency(paths[0], paths.Skip(1), DependencyKind.Lenient);
                return paths[0];
            }
            else
                return CopyTool.Instance().Setup($"{DestinationPath}/{file.destinationPath}", file.sourcePath);
        }

        // Both symlink kinds are set up the same way here; any other symlink type gets no file on
        // disk and returns null.
        if (file.symlinkType == SymlinkType.Symlink || file.symlinkType == SymlinkType.SymlinkResolvingNonSymlinkParents)
        {
            var target = new NPath($"{DestinationPath}/{file.destinationPath}");
            // A relative link target is computed from the link's own folder (target.Parent),
            // because a symlink resolves relative to the directory that holds it. Otherwise the
            // link points at the absolute source path.
            if (iOSXcodeProject.ShouldUseRelativeSymlinkForFile(file.sourcePath, target))
                return FilesHelper.SetupSymlink(file.sourcePath.RelativeTo(target.Parent), target);
            else
                return FilesHelper.SetupSymlink(file.sourcePath.MakeAbsolute(), target);
        }

        return null;
    }

    /// <summary>
    /// Requires a real file name with a non-empty stem. For example, "Foo.framework" passes, but a
    /// path named only ".framework", a root path or null returns false.
    /// </summary>
    static bool CheckPathExtension(NPath path, params string[] extensions)
    {
        if (path == null)
            return false;
        if (path.IsRoot)
            return false;
        if (string.IsNullOrEmpty(path.FileNameWithoutExtension))
            return false;

        return path.HasExtension(extensions);
    }

    /// <summary>
    /// Frameworks and bundles are directories on disk, yet they are treated as one unit.
    /// SetupCopyPlugin adds them whole instead of walking their contents.
    /// </summary>
    internal static bool IsiOSBundlePlugin(NPath path) { return CheckPathExtension(path, ".framework", ".bundle"); }

    /// <summary>
    /// Describes a non-plugin file, resolves which target it belongs to, and hands it to
    /// SetupTargetForInludedFile. The returned path can be null when only a project entry is made.
    /// </summary>
    NPath AddProjectFile(NPath srcPath, NPath dstPath, bool addToEmbeddedBinaries = false, string targetGUID = null, bool shouldAddToProject = true, SymlinkType symlinkType = SymlinkType.Symlink)
    {
        var file = new IncludedFile
        {
            sourcePath = srcPath, destinationPath = dstPath, shouldAddToEmbeddedBinaries = addToEmbeddedBinaries,
            shouldAddToProject = shouldAddToProject, symlinkType = symlinkType
        };

        // A Settings.bundle always goes to the main app target and overrides any targetGUID the
        // caller passed.
        if (srcPath != null && srcPath.FileName == "Settings.bundle")
            targetGUID = XcodeProject.MainTarget;

        // Only a null targetGUID falls back to the framework target, so any explicit value a
        // caller passes is kept as given.
        file.targetGuid = targetGUID ?? XcodeProject.FrameworkTarget;

        return SetupTargetForInludedFile(file);
    }

    /// <summary>
    /// Drops a leading Assets or Packages folder so plugins land under destDir with the rest of
    /// their path. For example, "Assets/Plugins/iOS/a.mm" becomes "Libraries/Plugins/iOS/a.mm", and
    /// "Packages/pkg/b.m" becomes "Libraries/pkg/b.m". Any other path is appended unchanged.
    /// </summary>
    internal static string GetPluginDestinationPath(string destDir, NPath assetPath)
    {
        if (assetPath.IsChildOf("Assets"))
            return $"{destDir}/{assetPath.RelativeTo("Assets")}";
        else if (assetPath.IsChildOf("Packages"))
            return $"{destDir}/{assetPath.RelativeTo("Packages")}";
        else
            return $"{destDir}/{assetPath}";
    }

    /// <summary>
    /// Only these extensions are listed as project members; other plugin files are still placed on
    /// disk by AddProjectPlugin but get no project entry.
    /// </summary>
    internal static bool ShouldAddPluginToProject(NPath path)
    {
        return CheckPathExtension(path, ".a", ".m", ".mm", ".cpp", ".cc", ".c", ".h", ".xib", ".png", ".swift", ".storyboard");
    }

    /// <summary>
    /// Places one plugin file under Libraries in the framework target and passes along its compile
    /// flags and embed setting.
    /// </summary>
    NPath AddProjectPlugin(NPath path, NPath srcPath, string compileFlags, bool shouldAddToEmbeddedBinaries)
    {
        var symlinkType = SymlinkType.None;
        // When plugins are linked rather than copied, source-like files use the symlink kind that
        // resolves non-symlink parents, and everything else uses a plain symlink. With
        // CopyPluginsCodeInsteadOfSymlink set, the type stays None and every plugin is copied.
        if (!m_iOSConfig.CopyPluginsCodeInsteadOfSymlink)
            symlinkType = srcPath.HasExtension(".m", ".mm", ".cpp", ".cc", ".c", ".h", ".xib", ".swift", ".storyboard") ? SymlinkType.SymlinkResolvingNonSymlinkParents : SymlinkType.Symlink;

        if (path.FileName.Contains("lib_burst_generated")) // paths will be set up by added references up-front
            symlinkType = SymlinkType.None;

        // The destination is computed from the asset path and the content comes from srcPath; the
        // two can differ when SetupCopyPlugin recurses into folders.
        var file = new IncludedFile()
        {
            sourcePath = srcPath,
            destinationPath = GetPluginDestinationPath("Libraries", path),
            shouldAddToProject = ShouldAddPluginToProject(path),
            symlinkType = symlinkType,
            compileFlags = compileFlags,
            shouldAddToEmbeddedBinaries = shouldAddToEmbeddedBinaries,
            isPlugin = true,
            targetGuid = XcodeProject.FrameworkTarget
        };

        return SetupTargetForInludedFile(file);
    }

    /// <summary>
    /// Each step contributes the output paths it set up, and nulls from steps that only add project
    /// entries are filtered out at the end.
    /// </summary>
    public override IEnumerable<NPath> SetupPlayerBuild()
    {
        // ToArray runs every step before it, including the lazy iterator ones. Only then is
        // SetupXCodeProject called as the next Concat argument, so all files, build phases and
        // capabilities are in the model before its write is scheduled. The scheme and editor
        // output steps do not touch the project model.
        return base.SetupPlayerBuild()
            .Concat(SetupTrampoline())
            .Concat(SetupIl2CppSources())
            .Concat(SetupFeatureRegistration())
            .Concat(SetupFilesWithUpdatedCppDefines())
            .Concat(SetupLaunchScreenFiles())
            .Concat(SetupSplashScreenTvOS())
            .Concat(SetupInfoPlist())
            .Concat(SetupIcons())
            .Concat(SetupPluginPNGFiles())
            .Concat(SetupOnDemandResources())
            .Concat(SetupEntitlementsFile())
            .ToArray()
            .Concat(SetupXCodeProject())
            .Concat(SetupXCodeScheme())
            .Concat(SetupEditorBuildOutput())
            .Where(p => p != null);
    }

    /// <summary>
    /// Simulator builds link the player as a dylib, and device builds link a static archive.
    /// UNITY_USES_DYNAMIC_PLAYER_LIB in Preprocessor.h follows the same flag.
    /// </summary>
    string PlayerLibExtension => m_iOSConfig.Simulator ? "dylib" : "a";

    /// <summary>
    /// The base name depends on tvOS, while the -il2cpp part and the extension pass through
    /// LibraryLocationFor. For example, a tvOS device development build gives
    /// "libunity-appletv-il2cpp-dev.a".
    /// </summary>
    NPath PlayerLibLocation => LibraryLocationFor(m_iOSConfig.TvOSEnabled ? "libunity" : "libiPhone-lib", "", "-il2cpp", PlayerLibExtension);
    /// <summary>
    /// The extra suffix comes after the platform suffix. For example, an iOS device development
    /// build with script debugging and incremental GC resolves to
    /// "libil2cpp-dev-net40-debug-wbarriers.a".
    /// </summary>
    NPath LibIl2CppLocation =>
        LibraryLocationFor("libil2cpp",
            "-net40"
            + (PlayerBuildConfig.Development && Il2CppConfig.AllowDebugging ? "-debug" : "")
            + (Il2CppConfig.GcWBarrierValidation || Il2CppConfig.GcIncremental ? "-wbarriers" : "")
        );

    NPath BaselibLibraryLocation => LibraryLocationFor("baselib");

    /// <summary>
    /// Builds the trampoline library file name as libname, then platform suffix, then extraSuffix,
    /// then extension.
    /// </summary>
    NPath LibraryLocationFor(string libname, string extraSuffix = "", string middleSuffix = "", string extension = "a")
    {
        var suffix = "";
        if (m_iOSConfig.TvOSEnabled)
            suffix += "-appletv";
        // The simulator adds "-amd64" ahead of middleSuffix and never adds "-dev". For example,
        // the iOS simulator player resolves to "libiPhone-lib-amd64-il2cpp.dylib".
        if (m_iOSConfig.Simulator)
            suffix += "-amd64" + middleSuffix;
        else
        {
            suffix += middleSuffix;
            if (PlayerBuildConfig.Development)
                suffix += "-dev";
        }
        return $"{m_iOSConfig.EditorTrampoline}/Libraries/{libname}{suffix}{extraSuffix}.{extension}";
    }

    /// <summary>
    /// PNG files found directly by the FilesIfExists pattern in Assets/Plugins/iOS go into
    /// Libraries by file name alone. Two files with the same name would map to the same
    /// destination.
    /// </summary>
    IEnumerable<NPath> SetupPluginPNGFiles()
    {
        var iPhonePlugins = new NPath("Assets/Plugins/iOS");
        foreach (var png in iPhonePlugins.FilesIfExists("*.png"))
            yield return AddProjectFile(png, "Libraries/" + png.FileName);
    }

    /// <summary>
    /// The asset catalog is only added when the staging area's UnityData.xcassets has content, and
    /// it is added to the main app target.
    /// </summary>
    IEnumerable<NPath> SetupOnDemandResources()
    {
        NPath stagingData = PlayerBuildConfig.StagingArea + "/UnityData.xcassets";
        if (stagingData.Contents().Any())
            yield return AddProjectFile(stagingData, "UnityData.xcassets", targetGUID:XcodeProject.MainTarget);
    }

    /// <summary>
    /// Schedules writing of project.pbxproj with every change gathered so far. After this the
    /// XcodeProject getter throws, so it has to come after all other project-editing steps.
    /// </summary>
    IEnumerable<NPath> SetupXCodeProject()
    {
        return XcodeProject.SetupWriteProject($"{DstProject}/project.pbxproj", FeatureValidator, m_Context.InputData);
    }

    /// <summary>
    /// Rewrites, in place, every line that defines the macro name and replaces the whole line with
    /// "#define name newValue". name is inserted into the patterns unescaped, so it must contain no
    /// regex metacharacters; the callers pass plain identifiers.
    /// </summary>
    internal static void ReplaceCppMacro(string[] lines, string name, string newValue)
    {
        // Finds candidate lines. Any text may come before '#', and spaces are allowed between '#'
        // and define.
        var findRegex = new Regex(@"^.*#\s*define\s+" + name);

        // The replacement applies only when the name is followed by the line end, a whitespace
        // character, or whitespace and more text ending in something other than a backslash. Thus
        // "#define ENABLE_X 0" becomes "#define ENABLE_X 1", while "#define ENABLE_X_EXTRA 0" and
        // lines continued with '\' stay unchanged.
        var replaceRegex = new Regex(@"^.*#\s*define\s+" + name + @"(:?|\s|\s.*[^\\])$");

        for (var i = 0; i < lines.Length; i++)
        {
            if (findRegex.Match(lines[i]).Success)
                lines[i] = replaceRegex.Replace(lines[i], "#define " + name + " " + newValue);
        }
    }

    // Called at the end of building, so the trampoline already exists.
    // Having a method for each file to update has proven to be a bit messy,
    // since we have to duplicate path names for every call. Unfortunately
    // this means we have to store a bunch of one or two-liners so the caller
    // code looks somewhat sane.
    private NPath UpdateDefinesInFile(NPath path, Dictionary<string, bool> valuesToUpdate)
    {
        var originalPath = new NPath($"{m_iOSConfig.EditorTrampoline}/{path}");
        var original = originalPath.ReadAllLines();
        // The lines are cloned so that the array read from the template is not edited in place.
        var updated = (string[])original.Clone();

        foreach (var kvp in valuesToUpdate)
            ReplaceCppMacro(updated, kvp.Key, kvp.Value ? "1" : "0");

        // The result goes to the same relative path under the destination with '\n' line ends.
        // ShouldCopyTemplateFile excludes these headers from the trampoline copy, so this
        // generated version is the only one written.
        return TextFile.Setup(DestinationPath.Combine(path), updated.SeparateWith("\n"));
    }

    /// <summary>
    /// Sets each listed macro to 1 when its flag is true and 0 otherwise. The custom crash reporter
    /// is enabled when either the crash report API setting or service crash reporting is on, while
    /// submission depends on the service alone.
    /// </summary>
    IEnumerable<NPath> SetupFilesWithUpdatedCppDefines()
    {
        var CrashReporterPath = new NPath("Classes/CrashReporter.h");
        var updatedCrashReporter = new Dictionary<string, bool>
        {
            {"ENABLE_IOS_CRASH_REPORTING", m_iOSConfig.CrashOnUnhandledException},
            {"ENABLE_OBJC_UNCAUGHT_EXCEPTION_HANDLER", m_iOSConfig.LogObjCUncaughtExceptions},
            {"ENABLE_CUSTOM_CRASH_REPORTER", m_iOSConfig.EnableCrashReportAPI || PlayerBuildConfig.Services.EnableCrashReporting},
            {"ENABLE_CRASH_REPORT_SUBMISSION", PlayerBuildConfig.Services.EnableCrashReporting},
        };
        yield return UpdateDefinesInFile(CrashReporterPath, updatedCrashReporter);

        var InternalProfilerPath = new NPath("Classes/Unity/InternalProfiler.h");
        var updatedInternalProfiler = new Dictionary<string, bool>
        {
            {"ENABLE_INTERNAL_PROFILER", m_iOSConfig.EnableInternalProfiler},
        };
        yield return UpdateDefinesInFile(InternalProfilerPath, updatedInternalProfiler);

        var PreprocessorPath = new NPath("Classes/Preprocessor.h");
        var updatedPreprocessor = new Dictionary<string, bool>
        {
            {"PLATFORM_TVOS", m_iOSConfig.TvOSEnabled},
            {"PLATFORM_IOS", !m_iOSConfig.TvOSEnabled},
            {"UNITY_USES_REMOTE_NOTIFICATIONS", FeatureValidator.RemoteNotifications},
            {"UNITY_USES_WEBCAM", FeatureValidator.Camera},
            {"UNITY_USES_MICROPHONE", FeatureValidator.Microphone},
            {"UNITY_USES_REPLAY_KIT", FeatureValidator.ReplayKit},
            {"UNITY_USES_DYNAMIC_PLAYER_LIB", m_iOSConfig.Simulator},
            {"UNITY_USES_LOCATION", FeatureValidator.Location},
            {"UNITY_USES_IAD", FeatureValidator.IAd},
            {"UNITY_USES_GLES", false},
            {"UNITY_SNAPSHOT_VIEW_ON_APPLICATION_PAUSE", m_iOSConfig.RenderExtraFrameOnPause},
            {"UNITY_DEVELOPER_BUILD", PlayerBuildConfig.Development},
        };
        yield return UpdateDefinesInFile(PreprocessorPath, updatedPreprocessor);
    }

    public static bool PathMatchesFilter(NPath path, NPath filter)
    {
        return filter.FileName == "*" ? path.IsChildOf(filter.Parent) : path == filter;
    }

    /// <summary>
    /// Decides, for each file in the trampoline, whether the plain directory copy in
    /// SetupTrampoline should copy it.
    /// </summary>
    bool ShouldCopyTemplateFile(NPath file)
    {
        // Each entry here is produced elsewhere, or left out on purpose. The defines headers come
        // from SetupFilesWithUpdatedCppDefines, Info.plist from SetupInfoPlist, the pbxproj and
        // scheme from SetupXCodeProject and SetupXCodeScheme, the icons from SetupIconsIOS, and
        // the launch image JSON from SetupSplashScreenTvOS. Libraries and the simulator sources
        // are added one by one.
        NPath[] blacklist =
        {
            ".DS_Store",
            "Classes/CrashReporter.h",
            "Classes/DynamicLibEngineAPI-functions.h",
            "Classes/DynamicLibEngineAPI.mm",
            "Classes/Preprocessor.h",
            "Classes/Unity/InternalProfiler.h",
            "Info.plist",
            "Libraries/*",
            "Unity-iPhone.xcodeproj/project.pbxproj",
            "Unity-iPhone.xcodeproj/xcshareddata/xcschemes/Unity-iPhone.xcscheme",
            "Unity-iPhone/Images.xcassets/AppIcon.appiconset/*",
            "Unity-iPhone/Images.xcassets/LaunchImage.launchimage/Contents.json"
        };

        // Filters are written relative to the trampoline root, so the file path is made relative
        // to it before matching.
        var projectRelativeFile = file.RelativeTo(m_iOSConfig.EditorTrampoline);

        if (blacklist.Any(filter => PathMatchesFilter(projectRelativeFile, filter)))
            return false;

        // With SymlinkTrampoline on, only files on the project's ignore list are copied here, and
        // every other file is skipped by this copy.
        if (m_iOSConfig.SymlinkTrampoline && !iOSXcodeProject.kSymlinkTrampolineIgnoreList.Any(filter => PathMatchesFilter(projectRelativeFile, filter)))
            return false;

        return true;
    }

    /// <summary>
    /// Copies the template and adds the prebuilt engine libraries, which are added by
    /// AddProjectFile, so they are symlinked unless source symlinking is off. It returns a plain
    /// list, so this runs immediately when SetupPlayerBuild builds its chain.
    /// </summary>
    IEnumerable<NPath> SetupTrampoline()
    {
        var copyTargets = new List<NPath>();

        copyTargets.AddRange(FilesHelper.SetupCopyOfExistingFilesInDirectory(DestinationPath, m_iOSConfig.EditorTrampoline, ShouldCopyTemplateFile));

        // The key is the project-relative destination and the value is the variant picked for the
        // current tvOS, simulator and development settings. The destination name stays fixed
        // whichever variant is picked.
        var libs = new Dictionary<NPath, NPath>
        {
            {new NPath($"Libraries/libiPhone-lib.{PlayerLibExtension}"), PlayerLibLocation},
            {new NPath("Libraries/libil2cpp.a"), LibIl2CppLocation},
            {new NPath("Libraries/baselib.a"), BaselibLibraryLocation},
        };

        foreach (var kvp in libs)
            copyTargets.Add(AddProjectFile(kvp.Value, kvp.Key, targetGUID: null));

        // These sources are excluded from the template copy and added only for simulator builds,
        // which use the dynamic player library.
        string[] simulatorSources = {"Classes/DynamicLibEngineAPI.mm", "Classes/DynamicLibEngineAPI-functions.h"};
        if (m_iOSConfig.Simulator)
            copyTargets.AddRange(simulatorSources.Select(f => AddProjectFile(m_iOSConfig.EditorTrampoline + $"/{f}", f)));

        string[] graphicsSources = {"Classes/Unity/IUnityInterface.h", "Classes/Unity/IUnityGraphics.h", "Classes/Unity/IUnityGraphicsMetal.h"};
        // A null source means these headers are only registered in the project, with no copy made;
        // AddProjectFile returns null for them, and that null is filtered out later.
        copyTargets.AddRange(graphicsSources.Select(f => AddProjectFile(null, f)));

        // Crash reporting needs the symbol upload tools next to the project, copied from the
        // editor's macOS tools folder.
        if (PlayerBuildConfig.Services.EnableCrashReporting)
        {
            var utilities = new[] {"usymtool", "usymtoolarm64", "lzma"};
            utilities.ForEach(t => copyTargets.Add(CopyTool.Instance().Setup($"{DestinationPath}/{t}", EditorConfig.EditorContentsPath + "/Tools/macosx/" + t)));
        }

        return copyTargets;
    }

    /// <summary>
    /// An empty or null value leaves any existing key as it was rather than writing an empty
    /// string.
    /// </summary>
    internal static void AddStringValueIfNotEmpty(PlistElementDict dict, string name, string value)
    {
        if (!string.IsNullOrEmpty(value))
            dict.SetString(name, value);
    }

    /// <summary>
    /// Builds Info.plist from the config. Keys not set below keep their template or previous
    /// values.
    /// </summary>
    IEnumerable<NPath> SetupInfoPlist()
    {
        var plistOutput = new NPath($"{DestinationPath}/Info.plist");
        var plistTemplate = new NPath(m_iOSConfig.EditorTrampoline + "/Info.plist");

        var doc = new PlistDocument();
        // In append mode an existing exported Info.plist is the starting point, so keys added
        // there by hand survive. Otherwise the trampoline template is used.
        if (m_iOSConfig.AppendMode && plistOutput.Exists())
            doc.ReadFromFile(plistOutput.ToString());
        else
            doc.ReadFromString(plistTemplate.ReadAllText());

        var rootDict = doc.root;

        rootDict.SetString("CFBundleShortVersionString", m_iOSConfig.BundleVersion);
        rootDict.SetString("CFBundleVersion", m_iOSConfig.BuildNumber);

        rootDict.SetString("CFBundleDisplayName", m_iOSConfig.DisplayName);

        // Orientations are written only for iOS; tvOS has no interface orientation list.
        if (!m_iOSConfig.TvOSEnabled)
        {
            var orient = rootDict.CreateArray("UISupportedInterfaceOrientations");

            foreach (var o in m_iOSConfig.AvailableOrientationSet)
                orient.AddString(o);
        }

        // unconditionally remove UILaunchStoryboardName, assume nothing else is using this currently
        rootDict.values.Remove("UILaunchStoryboardName");
        rootDict.values.Remove("UILaunchStoryboardName~ipad");
        rootDict.values.Remove("UILaunchStoryboardName~iphone");
        rootDict.values.Remove("UILaunchStoryboardName~ipod");

        // these are only relevant for texture unpacks into part of a LaunchImage asset catalog. AppleTV doesn't
        // support any sort of UILaunchStoryboardName, and instead uses LaunchImages of different dimensions to
        // suit each screen resolution.
        if (!m_iOSConfig.TvOSEnabled)
        {
            // Custom xib launch screens get no storyboard key. For example, iPhone on Default with
            // iPad on CustomXib sets the base, ~iphone and ~ipod keys to LaunchScreen-iPhone and
            // no ~ipad key.
            var hasIPhoneSplash = m_iOSConfig.IPhoneEnabled && m_iOSConfig.IPhoneLaunchScreenType != (int)iOSLaunchScreenType.CustomXib;
            var hasIPadSplash = m_iOSConfig.IPadEnabled && m_iOSConfig.IPadLaunchScreenType != (int)iOSLaunchScreenType.CustomXib;

            if (hasIPhoneSplash)
            {
                rootDict.SetString("UILaunchStoryboardName", "LaunchScreen-iPhone");
                rootDict.SetString("UILaunchStoryboardName~iphone", "LaunchScreen-iPhone");
                rootDict.SetString("UILaunchStoryboardName~ipod", "LaunchScreen-iPhone");
            }
            // When only iPad has a storyboard, it also takes the unsuffixed key so a key is always
            // present. When both have one, the iPhone value in that key stays.
            if (hasIPadSplash)
            {
                if (!hasIPhoneSplash) rootDict.SetString("UILaunchStoryboardName", "LaunchScreen-iPad");
                rootDict.SetString("UILaunchStoryboardName~ipad", "LaunchScreen-iPad");
            }
        }

        rootDict.SetBoolean("UIPrerenderedIcon", m_iOSConfig.IsIconPrerendered);
        rootDict.SetBoolean("UIRequiresPersistentWiFi", m_iOSConfig.IsPersistentWifiRequired);
        rootDict.SetBoolean("UIRequiresFullScreen", m_iOSConfig.RequiresFullScreen);
        rootDict.SetBoolean("UIStatusBarHidden", m_iOSConfig.IsStatusBarHidden);

        rootDict.SetString("UIStatusBarStyle", m_iOSConfig.StatusBarStyle);

        // We don't know at build time if the devices support enabling, thus always enable - api will respect setting at runtime anyway
        rootDict.SetBoolean("CADisableMinimumFrameDuration", m_iOSConfig.EnableProMotion);
        rootDict.SetBoolean("CADisableMinimumFrameDurationOnPhone", m_iOSConfig.EnableProMotion);

        // An empty background mode list removes the key instead of leaving an empty array.
        if (m_iOSConfig.BackgroundMode.Length > 0)
        {
            var modes = rootDict.CreateArray("UIBackgroundModes");

            foreach (var mode in m_iOSConfig.BackgroundMode)
                modes.AddString(mode);
        }
        else
        {
            rootDict.values.Remove("UIBackgroundModes");
        }

        // Usage description strings are only written when non-empty, matching
        // AddStringValueIfNotEmpty.
        AddStringValueIfNotEmpty(rootDict, "NSCameraUsageDescription", m_iOSConfig.CameraUsageDescription);
        AddStringValueIfNotEmpty(rootDict, "NSLocationWhenInUseUsageDescription", m_iOSConfig.LocationUsageDescription);
        AddStringValueIfNotEmpty(rootDict, "NSMicrophoneUsageDescription", m_iOSConfig.MicrophoneUsageDescription);

        rootDict.SetInteger("Unity_LoadingActivityIndicatorStyle", m_iOSConfig.LoadingActivityIndicatorStyle);

        // When ARKit support is required, the plist must already hold a
        // UIRequiredDeviceCapabilities array; the cast gives null for a missing key or another
        // type.
        var capsArray = rootDict["UIRequiredDeviceCapabilities"] as PlistElementArray;
        if (m_iOSConfig.RequiresARKitSupport)
            capsArray.AddString("arkit");

        // tvOS declares the controller profile. An extended gamepad requirement also turns off
        // controller user interaction support.
        if (m_iOSConfig.TvOSEnabled)
        {
            var controllers = rootDict.CreateArray("GCSupportedGameControllers");
            var item = controllers.AddDict();
            item.SetString("ProfileName", m_iOSConfig.TvOSRequireExtendedGameController ? "ExtendedGamepad" : "MicroGamepad");

            rootDict.SetBoolean("GCSupportsControllerUserInteraction", !m_iOSConfig.TvOSRequireExtendedGameController);
            rootDict.SetBoolean("GCSupportsMultipleMicroGamepads", true);
        }

        // An existing NSAppTransportSecurity dict is always normalised. A new one is only created
        // when HTTP downloads are allowed.
        var transportSecurityDict = rootDict["NSAppTransportSecurity"] as PlistElementDict;
        if (transportSecurityDict == null && m_iOSConfig.AllowHttpDownloads)
            transportSecurityDict = rootDict.CreateDict("NSAppTransportSecurity");

        // NSAllowsArbitraryLoads is removed first and re-added only when allowed. If the dict ends
        // up empty it is dropped; for example, a dict that held only that key, with downloads not
        // allowed, disappears completely.
        if (transportSecurityDict != null)
        {
            if (transportSecurityDict.values.ContainsKey("NSAllowsArbitraryLoads"))
                transportSecurityDict.values.Remove("NSAllowsArbitraryLoads");
            if (m_iOSConfig.AllowHttpDownloads)
                transportSecurityDict.SetBoolean("NSAllowsArbitraryLoads", true);
            if (transportSecurityDict.values.Count == 0)
            {
                rootDict.values.Remove("NSAppTransportSecurity");
            }
        }

        // All configured schemes go into a single URL type with an empty name. With no schemes the
        // whole CFBundleURLTypes key is removed.
        if (m_iOSConfig.SupportedURLSchemes.Length > 0)
        {
            var types = rootDict.CreateArray("CFBundleURLTypes");
            var firstType = types.AddDict();
            firstType.SetString("CFBundleURLName", "");
            var schemes = firstType.CreateArray("CFBundleURLSchemes");
            foreach (var scheme in m_iOSConfig.SupportedURLSchemes)
                schemes.AddString(scheme);
        }
        else
        {
            rootDict.values.Remove("CFBundleURLTypes");
        }

        rootDict.SetBoolean("CFBundleAllowMixedLocalizations", true);

        rootDict.SetBoolean("UIViewControllerBasedStatusBarAppearance", false);

        // Adds the GameCenter value to the array under GameCenterInfo.Key, creating the array
        // first when the key is missing.
        if (FeatureValidator.GameCenter && m_iOSConfig.AutomaticallyDetectAndAddCapabilities)
        {
            if (rootDict[GameCenterInfo.Key] == null)
                rootDict[GameCenterInfo.Key] = new PlistElementArray();
            var arr = rootDict[GameCenterInfo.Key] as PlistElementArray;
            arr.values.Add(new PlistElementString(GameCenterInfo.Value));
        }

        // The plist is written as text to the destination; the template's Info.plist is excluded
        // from the trampoline copy.
        yield return TextFile.Setup(plistOutput, doc.WriteToString());
    }

    /// <summary>
    /// Generates RegisterFeatures.cpp, which calls the engine's gyroscope and stylus switches with
    /// the flags found by the feature validator. For example, with only the gyroscope used, it
    /// writes UnityEnableGyroscope(true) and UnityEnableStylusTouch(false).
    /// </summary>
    public IEnumerable<NPath> SetupFeatureRegistration()
    {
        var w = new StringWriter();
        w.WriteLine("");
        w.WriteLine("#include \"RegisterFeatures.h\"");
        w.WriteLine("");
        w.WriteLine("extern \"C\" void UnityEnableGyroscope(bool value);");
        w.WriteLine("extern \"C\" void UnityEnableStylusTouch(bool value);");
        w.WriteLine("");
        w.WriteLine("void RegisterFeatures()");
        w.WriteLine("{");
        w.WriteLine("    UnityEnableGyroscope({0});", FeatureValidator.Gyroscope ? "true" : "false");
        w.WriteLine("    UnityEnableStylusTouch({0});", FeatureValidator.Stylus ? "true" : "false");
        w.WriteLine("}");
        w.WriteLine("");
        w.Close();
        yield return TextFile.Setup($"{DestinationPath}/Libraries/RegisterFeatures.cpp", w.ToString());
        // The matching header must be copied here because everything under Libraries is excluded
        // from the template copy.
        yield return CopyTool.Instance().Setup($"{DestinationPath}/Libraries/RegisterFeatures.h", m_iOSConfig.EditorTrampoline + "/Libraries/RegisterFeatures.h");
    }

    /// <summary>
    /// Patches the template's shared scheme so that running from Xcode uses the chosen build
    /// configuration.
    /// </summary>
    IEnumerable<NPath> SetupXCodeScheme()
    {
        var xcschemeSubPath = (NPath)"xcshareddata/xcschemes/Unity-iPhone.xcscheme";
        var xcSchemeSourcePath = (NPath)$"{SrcProject}/{xcschemeSubPath}";

        // A template without the scheme file produces no output.
        if (!xcSchemeSourcePath.FileExists())
            yield break;

        // The debug config runs with Debug; otherwise the scheme runs ReleaseForRunning.
        var buildConfigName = m_iOSConfig.DebugConfig ? "Debug" : "ReleaseForRunning";

        var xcscheme = new XcScheme();
        xcscheme.ReadFromString(xcSchemeSourcePath.ReadAllText());
        xcscheme.SetBuildConfiguration(buildConfigName);

        // Debug runs disable Metal API validation and set frame capture to Metal.
        if (m_iOSConfig.DebugConfig)
        {
            xcscheme.SetMetalValidationOnRun(XcScheme.MetalValidation.Disabled);
            xcscheme.SetFrameCaptureModeOnRun(XcScheme.FrameCaptureMode.Metal);
        }

        yield return TextFile.Setup($"{DstProject}/{xcschemeSubPath}", xcscheme.WriteToString());
    }

    /// <summary>
    /// Only when automatic capability detection is on and push notifications or Game Center are in
    /// use does this write an entitlements file and add those capabilities.
    /// </summary>
    IEnumerable<NPath> SetupEntitlementsFile()
    {
        if (m_iOSConfig.AutomaticallyDetectAndAddCapabilities)
        {
            // Code signing entitlements file
            NPath entitlementsFile = $"{PlayerBuildConfig.ProductName}.entitlements";
            // The default name is derived from the product name.
            bool needsEntitlements = (FeatureValidator.RemoteNotifications || FeatureValidator.GameCenter);

            // When the destination already exists, an entitlements path already set in the
            // project's CODE_SIGN_ENTITLEMENTS build setting is reused instead of the default
            // name.
            if (needsEntitlements && DestinationPath.DirectoryExists())
            {
                var entitlementsFileName = XcodeProject.GetBuildPropertyForAnyConfig(XcodeProject.BuildTargets, "CODE_SIGN_ENTITLEMENTS");
                if (entitlementsFileName != null)
                    entitlementsFile = entitlementsFileName;
            }

            if (FeatureValidator.RemoteNotifications || FeatureValidator.GameCenter)
            {
                var capManager = new ProjectCapabilityManager(XcodeProject, entitlementsFile.ToString(), targetGuid: XcodeProject.MainTarget);
                if (FeatureValidator.RemoteNotifications)
                    capManager.AddPushNotifications(true);
                if (FeatureValidator.GameCenter)
                    capManager.AddGameCenter();
                // The file is only written when the capability manager produced entitlements.
                if (capManager.Entitlements != null)
                    yield return TextFile.Setup($"{DestinationPath}/{entitlementsFile}", capManager.Entitlements.WriteToString());
            }
        }
    }

    /// <summary>
    /// Walks a plugin path recursively. Managed dlls and meta files are skipped, framework and
    /// bundle folders are added whole, other folders are descended into, and single files become
    /// plugins.
    /// </summary>
    protected override IEnumerable<NPath> SetupCopyPlugin(NPath pluginPath, NPath pluginDest, Plugin plugin)
    {
        if (pluginPath.HasExtension("dll"))
            yield break;
        if (pluginPath.HasExtension("meta"))
            yield break;

        if (pluginPath.DirectoryExists())
        {
            // Bundles and frameworks go under Frameworks with their Assets or Packages prefix
            // stripped, and may be embedded in the app.
            if (IsiOSBundlePlugin(pluginPath))
            {
                yield return AddProjectFile(pluginPath, GetPluginDestinationPath("Frameworks", pluginDest), plugin?.AddToEmbeddedBinaries ?? false);
                yield break;
            }

            // Each child keeps its path relative to the plugin folder. For example, "Foo/src/a.mm"
            // inside plugin "Foo" is sent on with destination "{pluginDest}/src/a.mm".
            foreach (var file in pluginPath.Contents())
            {
                var res = SetupCopyPlugin(file, $"{pluginDest}/{file.RelativeTo(pluginPath)}", plugin);
                foreach (var p in res)
                    yield return p;
            }
        }
        else
        {
            // A null plugin gives no compile flags and no embedding.
            yield return AddProjectPlugin(pluginDest, pluginPath, plugin?.CompileFlags, plugin?.AddToEmbeddedBinaries ?? false);
        }
    }

    /// <summary>
    /// Writes a C++ file that carries the fast-but-no-exceptions script call setting, plus an
    /// extern "C" accessor for it.
    /// </summary>
    NPath SetupIl2CppOptions(NPath path)
    {
        var w = new StringWriter();
        w.WriteLine("bool il2cpp_no_exceptions = {0};", m_iOSConfig.ScriptCallOptimizationFastButNoExceptions ? "true" : "false");
        w.WriteLine("extern \"C\" bool Unity_il2cppNoExceptions() { return il2cpp_no_exceptions; }");

        return TextFile.Setup(path, w.ToString());
    }

    /// <summary>
    /// Keeps the base IL2CPP setup but replaces the additional defines with IL2CPP_DEBUG=0. It also
    /// sends profiler output to a path built from Xcode's $CONFIGURATION_TEMP_DIR, which is set
    /// when the build runs inside Xcode.
    /// </summary>
    protected override Il2CppSetup SetupIl2Cpp(NPath gameAssemblyOutput)
    {
        var data = base.SetupIl2Cpp(gameAssemblyOutput);
        data.Il2CppData.CompilationRequest.AdditionalDefines = new[] {"IL2CPP_DEBUG=0"};
        data.Il2CppData.SettingsForConversionAndCompilation.ProfilerOutputFile = "$CONFIGURATION_TEMP_DIR/artifacts/profile.json";
        return data;
    }

    /// <summary>
    /// Wires IL2CPP into the Xcode project: a script phase that runs the conversion, the generated
    /// sources, metadata, option files and the IL2CPP runtime sources the project compiles against.
    /// </summary>
    public IEnumerable<NPath> SetupIl2CppSources()
    {
        var data = SetupIl2CppIdeCommandLine(out var options);

        // The build script targets arm64 for devices and x64 for the simulator.
        var script = GetIl2CppBuildScript(!m_iOSConfig.Simulator ? "arm64" : "x64", options);

        // The shell script phase is only added when an identical phase is not already on the
        // GameAssembly target, so a project reloaded in append mode does not gain a duplicate.
        if (m_XcodeProject.GetShellScriptBuildPhaseForTarget(m_XcodeProject.GameAssemblyTarget, null, "/bin/sh", script) == null)
        {
            m_XcodeProject.AddShellScriptBuildPhase(m_XcodeProject.GameAssemblyTarget, null, "/bin/sh", script);
        }

        var generatedSources = data.GeneratedCode.Sources.ForAny();
        foreach (var path in generatedSources)
        {
            // Generated sources are copied, never symlinked, flat into il2cppOutput by file name.
            yield return AddProjectFile(path, "Il2CppOutputProject/Source/il2cppOutput/" + path.FileName, targetGUID: "", symlinkType: SymlinkType.None);
        }

        if (data.MetadataFiles != null)
        {
            // Each metadata file keeps its parent folder name under Data/Managed. For example,
            // ".../Metadata/global-metadata.dat" goes to
            // Data/Managed/Metadata/global-metadata.dat.
            foreach (var file in data.MetadataFiles.Files)
                yield return CopyTool.Instance().Setup($"{DestinationPath}/Data/Managed/{file.Parent.FileName}/{file.FileName}", file);
        }

        yield return SetupIl2CppOptions($"{DestinationPath}/Libraries/Il2CppOptions.cpp");

        yield return CopyTool.Instance().Setup($"{DestinationPath}/Data/Managed/mono/4.0/machine.config", EditorConfig.EditorContentsPath + "/MonoBleedingEdge/etc/mono/4.0/machine.config");

        // The IL2CPP runtime folders are copied from the platform build target into the project's
        // Il2CppOutputProject/IL2CPP.
        var il2cppOutputProjectSourcePath = $"{DestinationPath}/Il2CppOutputProject";
        var il2cppTargets = new List<NPath>();
        string[] dirsInIl2CppRoot = {"build", "external", "libil2cpp", "il2cpp_root"};
        foreach (var dir in dirsInIl2CppRoot)
        {
            il2cppTargets.AddRange(FilesHelper.SetupCopyOfExistingFilesInDirectory(il2cppOutputProjectSourcePath + "/IL2CPP/" + dir, $"{PlatformBuildTargetDir}/il2cpp/{dir}"));
        }
        // The paths and include statements are all based on the IL2CPP location (out of project folder structure), so we copy the top level folder entries we need to include
        NPath il2cppRootIn = il2cppOutputProjectSourcePath + "/IL2CPP/il2cpp_root";
        // The first Setup argument is the destination, so this copies the il2cpp_root entry from
        // the editor's IL2CPP folder into the project's IL2CPP folder.
        var il2cppRootOut = EditorConfig.Il2CppDir + "/" + il2cppRootIn.FileName;
        il2cppTargets.Add(CopyTool.Instance().Setup(il2cppRootIn, il2cppRootOut));


        // The targets are collected first and yielded last, so all these copies are set up in one
        // pass when the iterator reaches this point.
        foreach (var target in il2cppTargets)
            yield return target;
    }

    /// <summary>
    /// Copies the linker-to-editor data into Temp/EditorBuildOutput under its own file name.
    /// </summary>
    IEnumerable<NPath> SetupEditorBuildOutput()
    {
        yield return FilesHelper.SetupCopyFile("Temp/EditorBuildOutput/" + LinkerToEditorData.FileName, LinkerToEditorData);
    }

    /// <summary>
    /// Marketing images count as enabled when iPhone or iPad is enabled. Any idiom not listed
    /// returns false, so icons and splashes for it are skipped.
    /// </summary>
    bool IsIdiomEnabled(ImageIdiom type)
    {
        if (type == ImageIdiom.iPhone)
            return m_iOSConfig.IPhoneEnabled;
        if (type == ImageIdiom.iPad)
            return m_iOSConfig.IPadEnabled;
        if (type == ImageIdiom.iOSMarketing)
            return m_iOSConfig.IPhoneEnabled || m_iOSConfig.IPadEnabled;
        if (type == ImageIdiom.AppleTV)
            return m_iOSConfig.TvOSEnabled;
        return false;
    }

    /// <summary>
    /// Maps an idiom to the string that asset catalog Contents.json files use; unknown idioms
    /// become "unknown".
    /// </summary>
    static string GetDeviceIdiomForJson(ImageIdiom idiom)
    {
        switch (idiom)
        {
            case ImageIdiom.iPad: return "ipad";
            case ImageIdiom.iPhone: return "iphone";
            case ImageIdiom.AppleTV: return "tv";
            case ImageIdiom.iOSMarketing: return "ios-marketing";
            default: return "unknown";
        }
    }

    /// <summary>
    /// The argument order sets the priority. The result is the first path that exists as a file, or
    /// null when none do.
    /// </summary>
    static NPath PickFirstExisting(params NPath[] sources) => sources.FirstOrDefault(p => p.FileExists());

    /// <summary>
    /// Copies each icon of an enabled idiom into AppIcon.appiconset and then writes a Contents.json
    /// that lists only the icons actually copied.
    /// </summary>
    IEnumerable<NPath> SetupIconsIOS()
    {
        var installedIcons = new List<Icon>();
        var iconsDstPath = new NPath($"{DestinationPath}/Unity-iPhone/Images.xcassets/AppIcon.appiconset/");

        // now copy over all the icons we will use
        foreach (var icon in Icon.types)
        {
            var iconDstPath = new NPath($"{iconsDstPath}/{icon.xcodefile}");

            if (IsIdiomEnabled(icon.idiom))
            {
                // search preferred folder first, also list all folders so we can give fallbacks
                var iconSrcPath = PickFirstExisting(
                        // The icon is filtered under staging area
                        PlayerBuildConfig.StagingArea + "/" + icon.xcodefile,
                        $"{PlatformBuildTargetDir}/Icons/{icon.xcodefile}"
                    );
                // An icon found in neither place is skipped entirely and left out of
                // Contents.json.
                if (iconSrcPath == null)
                    continue;

                yield return CopyTool.Instance().Setup(iconDstPath, iconSrcPath);
                installedIcons.Add(icon);
            }
        }

        // Contents.json is always written, even when no icons were installed; the template's copy
        // of this folder is excluded from the trampoline copy.
        var json = IconJsonUpdater.CreateJsonString(installedIcons, m_iOSConfig.IsIconPrerendered);
        yield return TextFile.Setup($"{iconsDstPath}/Contents.json", json);
    }

    /// <summary>
    /// tvOS only: fills LaunchImage.launchimage from staged images, falling back to the player
    /// package's default splash sources.
    /// </summary>
    IEnumerable<NPath> SetupSplashScreenTvOS()
    {
        if (!m_iOSConfig.TvOSEnabled)
            yield break;

        var installedSplashes = new List<SplashScreen>();
        var splashesDstPath = new NPath($"{DestinationPath}/Unity-iPhone/Images.xcassets/LaunchImage.launchimage");

        // now copy over all the splashes we will use
        // Here we use the source from staging area (instead of the raw xcassets - it doesn't need to support background images)
        // Also need to take care of the underlying images (in xcassets)
        foreach (var splash in SplashScreen.tvOSTypes)
        {
            var splashDstPath = new NPath($"{splashesDstPath}/{splash.xcodeFile}");

            // On tvOS the iPhone and iPad idioms are normally off, so only AppleTV entries pass
            // this check.
            if (IsIdiomEnabled(splash.idiom))
            {
                // search preferred folder first, also list all folders so we can give fallbacks
                var splashSrcPath = PickFirstExisting(
                        PlayerBuildConfig.StagingArea + "/" + splash.xcodeFile,
                        PlayerBuildConfig.PlayerPackage + "/SplashScreens/" + splash.defaultSource
                    );

                // An AppleTV splash with no image is still listed in Contents.json (see the next
                // comment), while a missing image for any other idiom is dropped.
                if (splashSrcPath != null)
                {
                    yield return CopyTool.Instance().Setup(splashDstPath, splashSrcPath);
                    installedSplashes.Add(splash);
                }
                // No valid image file but the entry needs to be added into the Contents.json for AppleTV
                else if (splash.idiom == ImageIdiom.AppleTV)
                    installedSplashes.Add(splash);
            }
        }

        // Contents.json lists every splash that was installed, plus AppleTV entries that have no
        // file.
        var json = SplashJsonUpdater.CreateJsonString(installedSplashes);
        yield return TextFile.Setup($"{splashesDstPath}/Contents.json", json);
    }

    /// <summary>
    /// tvOS copies the whole staged UnityImages.xcassets catalog. SetupLaunchScreenFiles registers
    /// that folder in the project without copying it. iOS builds the app icon set one icon at a
    /// time.
    /// </summary>
    IEnumerable<NPath> SetupIcons()
    {
        return m_iOSConfig.TvOSEnabled
            ? FilesHelper.SetupCopyOfExistingFilesInDirectory($"{DestinationPath}/UnityImages.xcassets", PlayerBuildConfig.StagingArea + "/UnityImages.xcassets")
            : SetupIconsIOS();
    }

    /// <summary>
    /// Builds the iPhone launch storyboard from a template for the relative or constant
    /// image-with-background styles, and records the storyboard and both orientation images in
    /// splashScreenFiles.
    /// </summary>
    private void AddLaunchScreenFilesiPhoneWithBackground(iOSLaunchScreenType type, Dictionary<NPath, NPath> splashScreenFiles)
    {
        NPath Shared = PickFirstExisting(
                PlayerBuildConfig.StagingArea + "/LaunchScreen-iPhonePortrait.png",
                PlayerBuildConfig.StagingArea + "/Shared.png",
                PlayerBuildConfig.StagingArea + "/LaunchScreenImage-transparent.png"
            );
        NPath Landscape = PickFirstExisting(
                PlayerBuildConfig.StagingArea + "/LaunchScreen-iPhoneLandscape.png",
                PlayerBuildConfig.StagingArea + "/Shared.png",
                PlayerBuildConfig.StagingArea + "/LaunchScreenImage-transparent.png"
            );
        // The landscape and portrait warnings appear only when the app supports that orientation.
        if (Landscape == null
            && m_iOSConfig.AvailableOrientationSet.Any((o) => o.Contains("UIInterfaceOrientationLandscape")))
            PlayerBuildProgramBase.EmitWarning("Landscape iPhone launch screen image not provided");
        if (Shared == null
            && m_iOSConfig.AvailableOrientationSet.Any((o) => o.Contains("UIInterfaceOrientationPortrait")))
            PlayerBuildProgramBase.EmitWarning("Portrait iPhone launch screen image not provided");

        // Image sizes are set only for images that were found, and the background colour is always
        // set.
        var data = new LaunchScreenUpdater.XibWithBackgroundData();
        if (Landscape != null)
        {
            data.iPhoneLandscapeHeight = m_iOSConfig.IPhoneLandscapeHeight;
            data.iPhoneLandscapeWidth = m_iOSConfig.IPhoneLandscapeWidth;
        }
        if (Shared != null)
        {
            data.iPhonePortraitHeight = m_iOSConfig.IPhonePortraitHeight;
            data.iPhonePortraitWidth = m_iOSConfig.IPhonePortraitWidth;
        }
        data.background = m_iOSConfig.IPhoneLaunchScreenBackgroundColor;

        NPath sbPath;
        var tplpath = $"{PlatformBuildTargetDir}/SplashScreens";
        string dstStoryboard;
        // from the xibfactory... these need to be tweaked but too much to change now
        if(type == iOSLaunchScreenType.ImageAndBackgroundRelative)
        {
            // The fill setting is a percentage, so 75 becomes 0.75 and is used for both the
            // portrait width and the landscape height fraction.
            float fillPct = m_iOSConfig.LaunchScreenFillPct / 100.0f;
            data.iPhonePortraitRelativeHorizontalSize = data.iPhoneLandscapeRelativeVerticalSize = fillPct;
            sbPath = $"{tplpath}/LaunchScreeniPhoneRelativeSize.storyboard";
            dstStoryboard = LaunchScreenUpdater.UpdateStringForBackgroundRelative(sbPath.ReadAllText(), data, ImageIdiom.iPhone);
        }
        else
        {
            // Constant mode uses the fill size as given, for both the portrait width and the
            // landscape height.
            float fillConst = m_iOSConfig.LaunchScreenFillSize;
            data.iPhonePortraitHorizontalSize = data.iPhoneLandscapeVerticalSize = fillConst;
            sbPath = $"{tplpath}/LaunchScreeniPhoneConstantSize.storyboard";
            dstStoryboard = LaunchScreenUpdater.UpdateStringForBackgroundConstant(sbPath.ReadAllText(), data, ImageIdiom.iPhone);
        }

        // The generated storyboard goes to the artifacts folder and becomes the source for
        // LaunchScreen-iPhone.storyboard. A missing image stays as a null source, which
        // AddProjectFile registers in the project without copying any file.
        splashScreenFiles["LaunchScreen-iPhone.storyboard"] = TextFile.Setup($"{m_Artifacts}/LaunchScreen-iPhone.storyboard", dstStoryboard);
        splashScreenFiles["LaunchScreen-iPhonePortrait.png"] = Shared;
        splashScreenFiles["LaunchScreen-iPhoneLandscape.png"] = Landscape;
    }

    /// <summary>
    /// iPad counterpart of the iPhone method: a single image, with one vertical size and no
    /// orientation split.
    /// </summary>
    private void AddLaunchScreenFilesiPadWithBackground(iOSLaunchScreenType type, Dictionary<NPath, NPath> splashScreenFiles)
    {
        NPath Shared = PickFirstExisting(
                PlayerBuildConfig.StagingArea + "/LaunchScreen-iPad.png",
                PlayerBuildConfig.StagingArea + "/Shared.png",
                PlayerBuildConfig.StagingArea + "/LaunchScreenImage-transparent.png"
            );
        // The warning appears whenever the iPad image is missing, unlike the iPhone case, which
        // checks the enabled orientations.
        if (Shared == null)
            PlayerBuildProgramBase.EmitWarning("iPad launch screen image not provided");

        var data = new LaunchScreenUpdater.XibWithBackgroundData();
        if (Shared != null)
        {
            data.iPadHeight = m_iOSConfig.IPadHeight;
            data.iPadWidth = m_iOSConfig.IPadWidth;
        }
        data.background = m_iOSConfig.IPadLaunchScreenBackgroundColor;

        NPath sbPath;
        var tplpath = $"{PlatformBuildTargetDir}/SplashScreens";
        string dstStoryboard;
        // from the xibfactory... these need to be tweaked but too much to change now
        if (type == iOSLaunchScreenType.ImageAndBackgroundRelative)
        {
            // The percentage becomes a fraction, so 50 gives 0.5 of the iPad height.
            data.iPadRelativeVerticalSize = m_iOSConfig.LaunchScreenFillPct / 100.0f;
            sbPath = $"{tplpath}/LaunchScreeniPadRelativeSize.storyboard";
            dstStoryboard = LaunchScreenUpdater.UpdateStringForBackgroundRelative(sbPath.ReadAllText(), data, ImageIdiom.iPad);
        }
        else
        {
            data.iPadVerticalSize = m_iOSConfig.LaunchScreenFillSize;
            sbPath = $"{tplpath}/LaunchScreeniPadConstantSize.storyboard";
            dstStoryboard = LaunchScreenUpdater.UpdateStringForBackgroundConstant(sbPath.ReadAllText(), data, ImageIdiom.iPad);
        }

        splashScreenFiles["LaunchScreen-iPad.storyboard"] = TextFile.Setup($"{m_Artifacts}/LaunchScreen-iPad.storyboard", dstStoryboard);
        splashScreenFiles["LaunchScreen-iPad.png"] = Shared;
    }

    /// <summary>
    /// Copies, next to a custom storyboard, every image it names, so the storyboard's references
    /// still resolve in the exported project.
    /// </summary>
    private void AddLaunchScreenFilesCustomStoryboardImpl(NPath sbPath, Dictionary<NPath, NPath> splashScreenFiles)
    {
        //we need to find out more information. from the storyboard, we need to know what images it references in order to find them.
        //so, lets load up the xml file, find all the image paths, then add those
        var resourceRoot = System.Xml.Linq.XElement.Load(sbPath.ToString());
        // Only the resources elements directly under the root are read, and only image elements
        // inside them.
        var resources = resourceRoot.Elements("resources");
        foreach (var resource in resources)
        {
            var images = resource.Elements("image");
            foreach (var image in images)
            {
                var itemName = image.Attribute("name").Value;
                // An image must sit in the storyboard's own folder. Its name becomes the
                // destination path relative to the project root.
                var resourcePath = (NPath)$"{sbPath.Parent}/{itemName}";
                if (resourcePath.FileExists())
                    splashScreenFiles[itemName] = resourcePath;
                else
                    PlayerBuildProgramBase.EmitWarning($"Could not find '{itemName}' referenced in '{sbPath}', is it in the same directory?");
            }
        }
    }

    /// <summary>
    /// Collects every launch screen file in a map from project-relative destination to source, then
    /// adds each one to the main target as a copy. Later entries with the same key replace earlier
    /// ones.
    /// </summary>
    private IEnumerable<NPath> SetupLaunchScreenFiles()
    {
        var splashScreenFiles = new Dictionary<NPath, NPath>();
        var splashScreensDir = $"{PlatformBuildTargetDir}/SplashScreens";
        // The staged shared image wins, and the platform's default launch image is the fallback.
        NPath defaultSplashScreen = PickFirstExisting(
            PlayerBuildConfig.StagingArea + "/Shared.png",
            $"{splashScreensDir}/LaunchScreenImage-default.png"
        );

        if (m_iOSConfig.IPhoneEnabled)
        {
            var launchScreenType = (iOSLaunchScreenType)m_iOSConfig.IPhoneLaunchScreenType;
            switch (launchScreenType)
            {
                // Default and ImageSBPortrait share the template storyboard, and the same image
                // serves both orientations.
                case iOSLaunchScreenType.Default:
                case iOSLaunchScreenType.ImageSBPortrait:
                    // modern storyboard-based iphone launchscreen, we just copy the default storyboard
                    splashScreenFiles["LaunchScreen-iPhone.storyboard"] = $"{splashScreensDir}/LaunchScreeniPhoneDefault.storyboard";
                    splashScreenFiles["LaunchScreen-iPhonePortrait.png"] = defaultSplashScreen;
                    splashScreenFiles["LaunchScreen-iPhoneLandscape.png"] = defaultSplashScreen;
                    break;
                case iOSLaunchScreenType.ImageAndBackgroundRelative:
                case iOSLaunchScreenType.ImageAndBackgroundConstant:
                    AddLaunchScreenFilesiPhoneWithBackground(launchScreenType, splashScreenFiles);
                    break;
                case iOSLaunchScreenType.CustomXib:
                    // A missing custom xib only produces a warning, so no LaunchScreen-iPhone.xib
                    // is added.
                    var xibPath = (NPath)m_iOSConfig.IPhoneLaunchScreenCustomXibPath;
                    if (!xibPath.Exists())
                        PlayerBuildProgramBase.EmitWarning("Custom xib file for iPhone does not exist");
                    else
                        splashScreenFiles["LaunchScreen-iPhone.xib"] = xibPath;
                    break;
                // The storyboard path is used as given, without an existence check, and the images
                // it names are added after it.
                case iOSLaunchScreenType.CustomStoryboard:
                    splashScreenFiles["LaunchScreen-iPhone.storyboard"] = m_iOSConfig.IPhoneLaunchScreenCustomStoryboardPath;
                    AddLaunchScreenFilesCustomStoryboardImpl(m_iOSConfig.IPhoneLaunchScreenCustomStoryboardPath, splashScreenFiles);
                    break;
            }
        }
        if (m_iOSConfig.IPadEnabled)
        {
            var launchScreenType = (iOSLaunchScreenType)m_iOSConfig.IPadLaunchScreenType;
            switch (launchScreenType)
            {
                case iOSLaunchScreenType.Default:
                case iOSLaunchScreenType.ImageSBPortrait:
                    splashScreenFiles["LaunchScreen-iPad.storyboard"] = $"{splashScreensDir}/LaunchScreeniPadDefault.storyboard";
                    splashScreenFiles["LaunchScreen-iPad.png"] = defaultSplashScreen;
                    break;
                case iOSLaunchScreenType.ImageAndBackgroundRelative:
                case iOSLaunchScreenType.ImageAndBackgroundConstant:
                    AddLaunchScreenFilesiPadWithBackground(launchScreenType, splashScreenFiles);
                    break;
                case iOSLaunchScreenType.CustomXib:
                    var xibPath = (NPath)m_iOSConfig.IPadLaunchScreenCustomXibPath;
                    if (!xibPath.Exists())
                        PlayerBuildProgramBase.EmitWarning("Custom xib file for iPad does not exist");
                    else
                        splashScreenFiles["LaunchScreen-iPad.xib"] = xibPath;
                    break;
                case iOSLaunchScreenType.CustomStoryboard:
                    splashScreenFiles["LaunchScreen-iPad.storyboard"] = m_iOSConfig.IPadLaunchScreenCustomStoryboardPath;
                    AddLaunchScreenFilesCustomStoryboardImpl(m_iOSConfig.IPadLaunchScreenCustomStoryboardPath, splashScreenFiles);
                    break;
            }
        }
        // A null source only lists UnityImages.xcassets in the project; SetupIcons copies the
        // folder itself on tvOS.
        if (m_iOSConfig.TvOSEnabled)
            splashScreenFiles["UnityImages.xcassets"] = null;

        // Copies are used here (SymlinkType.None) and everything goes to the main app target.
        foreach (var kvp in splashScreenFiles)
            yield return AddProjectFile(kvp.Value, kvp.Key, targetGUID: XcodeProject.MainTarget, symlinkType: SymlinkType.None);
    }

    /// <summary>
    /// Builds the asset catalog Contents.json for the app icon set from the icons that were
    /// installed.
    /// </summary>
    internal class IconJsonUpdater
    {
        internal static string CreateJsonString(List<Icon> icons, bool prerendered)
        {
            var doc = new JsonDocument();
            doc.indentString = "\t";

            var images = doc.root.CreateArray("images");

            foreach (var icon in icons)
            {
                var entry = images.AddDict();
                // Invariant culture keeps the number format independent of the machine locale. For
                // example, a 60 by 60 icon at scale 3 gives size "60x60" and scale "3x".
                entry.SetString("size", String.Format(CultureInfo.InvariantCulture, "{0}x{1}", icon.width, icon.height));
                entry.SetString("idiom", GetDeviceIdiomForJson(icon.idiom));
                entry.SetString("filename", icon.xcodefile);
                entry.SetString("scale", $"{icon.scale}x");
            }

            var info = doc.root.CreateDict("info");
            info.SetInteger("version", 1);
            info.SetString("author", "xcode");

            var properties = doc.root.CreateDict("properties");
            properties.SetBoolean("pre-rendered", prerendered);

            return doc.WriteToString();
        }
    }

    internal class SplashJsonUpdater
    {
        /// <summary>
        /// Writes one LaunchImage entry. Minimum system version and subtype are only written when
        /// set, while extent is always full-screen.
        /// </summary>
        static void AddSplashEntry(JsonElementArray entries, SplashScreen splash)
        {
            var entry = entries.AddDict();
            entry.SetString("orientation", splash.isPortrait ? "portrait" : "landscape");
            entry.SetString("idiom", GetDeviceIdiomForJson(splash.idiom));
            entry.SetString("filename", splash.xcodeFile);
            if (splash.minOsVersion != null)
            {
                entry.SetString("minimum-system-version", splash.minOsVersion);
            }
            if (splash.subtype != null)
                entry.SetString("subtype", splash.subtype);
            entry.SetString("extent", "full-screen");
            entry.SetString("scale", $"{splash.scale}x");
        }

        /// <summary>
        /// Lists the given splashes in order under images and adds the same info block as the icon
        /// catalog.
        /// </summary>
        internal static string CreateJsonString(List<SplashScreen> splashes)
        {
            var doc = new JsonDocument();
            doc.indentString = "\t";

            // first create the "root" element (which is always a container - either a dictionary or an array)
            var images = doc.root.CreateArray("images");

            foreach (var splash in splashes)
                AddSplashEntry(images, splash);

            // create optional info part (which holds Xcode version)
            var info = doc.root.CreateDict("info");
            info.SetInteger("version", 1);
            info.SetString("author", "xcode");

            // finally, write out the json to a string
            return doc.WriteToString();
        }
    }

    /// <summary>
    /// The config stores these as integers, and the code casts them directly, so the numbers must
    /// match what the config holds. The numbers do not follow the declaration order.
    /// </summary>
    public enum iOSLaunchScreenType
    {
        Default = 0,
        ImageAndBackgroundRelative = 1,
        ImageAndBackgroundConstant = 4,
        CustomXib = 2,
        ImageSBPortrait = 3,
        CustomStoryboard = 5,
    }
}
