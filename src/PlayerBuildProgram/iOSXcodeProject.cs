/*
 * Loads an Xcode project file and edits it for a player build, then hands back the serialized
 * result as one text file to write. The constructor reads the project, finds the GUIDs of the main
 * app, framework, test, project and GameAssembly targets, and records which native sources and
 * launch-screen files are already present. AddFile is called for each included file; it keeps
 * files that already existed and adds the rest with their search paths and build flags.
 * SetupWriteProject must run after those calls: it deletes the old files that nobody re-added,
 * applies every target and signing setting from the configs, sorts the groups and yields the
 * project text. Because SetupWriteProject is an iterator, none of its edits take place until its
 * sequence is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NiceIO;
using PlayerBuildProgramLibrary;
using PlayerBuildProgramLibrary.Data;
using Bee.Serialization;
using Bee.Core;
using BeeBuildProgramCommon.Data;
using Bee.Tools;
using Unity.IL2CPP.Bee.BuildLogic;
using Unity.IL2CPP.Bee.IL2CPPExeCompileCppBuildProgram.Data;
using UnityEditor.PlatformSupport;
using UnityEditor.iOS.Xcode;
using UnityEditor.iOS.Xcode.PBX;
using UnityEditor.iOS.Xcode.Extensions;

/// <summary>
/// Extends PBXProject, so every edit goes straight through the base class's target, build-property
/// and file-reference methods on the one loaded project.
/// </summary>
public class iOSXcodeProject : PBXProject
{

    /// <summary>
    /// The target GUIDs are set once in the constructor. It throws if the main, framework, test or
    /// GameAssembly GUID is null, so later code can pass them without checking.
    /// </summary>
    string m_MainTarget;
    string m_FrameworkTarget;
    string m_TestTarget;
    string m_ProjectTarget;
    string m_GameAssemblyTarget;
    /// <summary>
    /// Target groups are built once from the GUIDs above, so one SetBuildProperty call can cover
    /// several targets. m_AllProjectTargets also holds the project GUID, so its settings apply at
    /// project level as well.
    /// </summary>
    string[] m_BuildTargets, m_FrameworkAndTestTargets, m_MainAndTestTargets, m_AllProjectTargets;
    /// <summary>
    /// m_OldFiles holds the paths already in the project for the Classes/Native group and the
    /// launch-screen files. m_FilesToRemove starts as a copy of it. AddFile removes any path it
    /// receives again, and SetupWriteProject deletes whatever is still left.
    /// </summary>
    HashSet<NPath> m_OldFiles, m_FilesToRemove;

    // ---------------------------------
    // Queries
    // ---------------------------------
    public string[] BuildTargets { get { return m_BuildTargets; }}
    public string MainTarget { get { return m_MainTarget; }}
    public string FrameworkTarget { get { return m_FrameworkTarget; }}
    public string GameAssemblyTarget { get { return m_GameAssemblyTarget; }}

    /// <summary>
    /// Becomes true only when enumeration of SetupWriteProject reaches its end, just before the
    /// project text is yielded.
    /// </summary>
    public bool DidWriteProject { get; private set; }

    /// <summary>
    /// The in-project path overrides the destination path. A null projectPath falls back to where
    /// the file is written.
    /// </summary>
    NPath GetProjectPath(IncludedFile file)
    {
        return file.projectPath ?? file.destinationPath;
    }

    /// <summary>
    /// Appends the directory that holds the file to a search-path property on the framework and
    /// test targets. A relative path is prefixed with the given build variable:
    /// "Plugins/iOS/libfoo.a" with "$(SRCROOT)" gives "$(SRCROOT)/Plugins/iOS". An absolute path's
    /// parent is used as it is.
    /// </summary>
    void AddIncludeDirForFile(NPath relative, NPath path, string targetname)
    {
        NPath fileDir = path.Parent;
        if (path.IsRelative)
            fileDir = $"{relative}/{fileDir}";

        AddBuildProperty(m_FrameworkAndTestTargets, targetname, fileDir.ToString(SlashMode.Forward));
    }

    /// <summary>
    /// Holds only when the source is under the current directory and the destination is under that
    /// directory's parent. With current directory /work/Editor, source /work/Editor/Plugins/a.m and
    /// destination /work/Build, it is true, so AddFile links through a relative path instead of an
    /// absolute one.
    /// </summary>
    public static bool ShouldUseRelativeSymlinkForFile(NPath srcPath, NPath dstPath)
    {
        return srcPath.IsChildOf(NPath.CurrentDirectory) && dstPath.IsChildOf(NPath.CurrentDirectory.Parent);
    }

    static PBXSourceTree GetSourceTreeForPath(NPath path)
    {
        // A relative path is stored relative to the project source root, and an absolute path as
        // an absolute reference.
        return path.IsRelative ? PBXSourceTree.Source : PBXSourceTree.Absolute;
    }

    /// <summary>
    /// Starts the recursive sort at the main group with an empty visited set.
    /// </summary>
    void Sort()
    {
        SortGroup(GroupsGetMainGroup(), new HashSet<string>());
    }

    /// <summary>
    /// Builds the sort key for a group child. Groups get the prefix "0_" and file references "1_",
    /// so subgroups come before files. A build file is sorted by the file reference it points to,
    /// and an unknown GUID sorts by its raw value. For example, group Libraries becomes
    /// "0_Libraries:..." and sorts ahead of "1_main.mm:...".
    /// </summary>
    string GUIDSortPath(string guid)
    {
        var group = GroupsGet(guid);
        if (group != null)
            return "0_" + group.name + ":" + group.path;
        var fileRef = FileRefsGet(guid);
        if (fileRef != null)
            return "1_" + fileRef.name + ":" + fileRef.path;
        var buildFile = BuildFilesGet(guid);
        if (buildFile != null)
        {
            fileRef = FileRefsGet(buildFile.fileRef);
            if (fileRef != null)
                return "1_" + fileRef.name + ":" + fileRef.path;
        }
        return guid;
    }

    /// <summary>
    /// The visited set stops a group from being sorted twice and ends the recursion if groups refer
    /// to each other. Children are ordered first, and then each child that is itself a group is
    /// sorted depth-first.
    /// </summary>
    void SortGroup(PBXGroupData group, HashSet<string> sortedGuids)
    {
        if (sortedGuids.Contains(group.guid))
            return;
        group.children = new GUIDList(group.children.OrderBy(GUIDSortPath).ToList());
        sortedGuids.Add(group.guid);
        foreach (var child in group.children)
        {
            var childGroup = GroupsGet(child);
            if (childGroup != null)
                SortGroup(childGroup, sortedGuids);
        }
    }

    internal void AddFile(IncludedFile file, bool symLinkSources, NPath destinationPath)
    {
        // An unknown extension only produces a warning; the file is still processed.
        if (!IsKnownExtension(file.destinationPath.Extension.ToLower()))
            PlayerBuildProgramBase.EmitWarning("Unknown file extension: " + file.destinationPath.Extension);

        // This library path is never added as a reference here, and the check runs before
        // shouldAddToProject, so an XcodeReference symlink type throws even for files that are not
        // added. In simulator builds, SetupWriteProject removes this reference and copies a .dylib
        // instead.
        if (GetProjectPath(file) == "Libraries/libiPhone-lib.a")
        {
            if (file.symlinkType == SymlinkType.XcodeReference)
                throw new Exception("SymlinkType.XcodeReference is not supported for libiPhone-lib.a");
            return;
        }

        NPath fileDestinationPath = file.destinationPath;

        if (!file.shouldAddToProject)
            return;

        // A file that was already in the project is kept as it is. Taking it out of the removal
        // set stops SetupWriteProject from deleting it, and returning here avoids a second
        // reference. The check uses the destination path before any symlink rewrite.
        if (m_OldFiles.Contains(fileDestinationPath))
        {
            m_FilesToRemove.Remove(fileDestinationPath);
            return;
        }

        // For Xcode-reference symlinks the project points at the original source instead of a
        // copy. The destinationPath parameter is the output folder, not the file's own
        // destination, and it decides between a relative and an absolute reference.
        if (symLinkSources && file.symlinkType == SymlinkType.XcodeReference && file.sourcePath != null)
        {
            if (ShouldUseRelativeSymlinkForFile(file.sourcePath, destinationPath))
                fileDestinationPath = file.sourcePath.RelativeTo(destinationPath);
            else
                fileDestinationPath = file.sourcePath.MakeAbsolute();
        }

        // The extension is checked on the file's destination, but the search path comes from the
        // possibly rewritten path. A symlinked library therefore adds its source folder. Libraries
        // placed directly in Libraries get no extra entry, while every framework gets a
        // FRAMEWORK_SEARCH_PATHS entry.
        if (file.destinationPath.HasExtension(".so", ".a"))
        {
            // add include path for .a/.so files (we do not want this for header/source/framework files)
            if (fileDestinationPath.Parent != "Libraries")
                AddIncludeDirForFile("$(SRCROOT)", fileDestinationPath, "LIBRARY_SEARCH_PATHS");
        }
        else if (file.destinationPath.HasExtension(".framework"))
            AddIncludeDirForFile("$(PROJECT_DIR)", fileDestinationPath, "FRAMEWORK_SEARCH_PATHS");

        // The first argument is the on-disk path, which may be the symlink target. The second is
        // the path shown in the project tree. The source tree follows from whether the on-disk
        // path is relative.
        string guid = AddFile(
            fileDestinationPath.ToString(SlashMode.Forward),
            GetProjectPath(file).ToString(SlashMode.Forward),
            GetSourceTreeForPath(fileDestinationPath));

        // A file with no target GUID is only referenced in the project and is not built or
        // embedded.
        string targetGuid = file.targetGuid;
        if (!string.IsNullOrEmpty(targetGuid))
        {
            // get the build file for the source file we're adding. Notice that this doesn't necessarily need to succeed - sources are not added to build file.
            var buildFile = BuildFilesGetForSourceFile(targetGuid, guid);

            // A plugin that already has a build file in the target only gets its compile flags
            // updated, so no second build file is made. Every other file is added to the target
            // with its flags.
            if (file.isPlugin && buildFile != null)
                buildFile.SetCompileFlags(file.compileFlags);
            else
                AddFileToBuildWithFlags(targetGuid, guid, file.compileFlags);

            // Embedded binaries go into the main target's embed-frameworks phase, and the
            // framework target GUID is passed along with it.
            if (file.shouldAddToEmbeddedBinaries)
            {
                PBXProjectExtensions.AddFileToEmbedFrameworks(this, GetUnityMainTargetGuid(), guid, GetUnityFrameworkTargetGuid());
            }
        }

        // Any Swift file turns on the Swift settings for the framework and test targets.
        // SetBuildProperty overwrites the values, so several Swift files write the same result.
        if (file.destinationPath.HasExtension(".swift"))
        {
            SetBuildProperty(m_FrameworkAndTestTargets, "SWIFT_VERSION", "5.0");
            SetBuildProperty(m_FrameworkAndTestTargets, "CLANG_ENABLE_MODULES", "YES");
            SetBuildProperty(m_FrameworkAndTestTargets, "ALWAYS_EMBED_SWIFT_STANDARD_LIBRARIES", "YES");
        }
    }

    /// <summary>
    /// A framework the user listed is left alone, because SetupWriteProject has already added it.
    /// Any other framework is added, weakly if asked, when needed and removed when not. So a
    /// capability framework left in an appended project is dropped once its feature is no longer
    /// detected.
    /// </summary>
    void SyncAdditionalNeededFramework(IEnumerable<string> userFrameworks, string nativeTargetGuid, bool shouldLink, string framework, bool weak)
    {
        if (userFrameworks.Contains(framework))
            return;

        if(shouldLink)
            AddFrameworkToProject(nativeTargetGuid, framework, weak);
        else
            RemoveFrameworkFromProject(nativeTargetGuid, framework);
    }

    /// <summary>
    /// Only Distribution maps to "iPhone Distribution"; Development and every other type give
    /// "iPhone Developer".
    /// </summary>
    static string GetCodeSignIdentityValue(ProvisioningProfileType type)
    {
        string role = type == ProvisioningProfileType.Distribution ? "Distribution" : "Developer";
        return $"iPhone {role}";
    }

    /// <summary>
    /// iPad and iPhone are checked before tvOS, so "3" is returned only when both are off. Both on
    /// gives "1,2", iPhone only gives "1", and iPad only gives "2". With all three off it throws.
    /// </summary>
    string GetTargetDeviceFamily(iOSPlayerBuildConfig iOSConfig)
    {
        if (iOSConfig.IPadEnabled && iOSConfig.IPhoneEnabled) return "1,2";
        if (iOSConfig.IPhoneEnabled) return "1";
        if (iOSConfig.IPadEnabled) return "2";
        if (iOSConfig.TvOSEnabled) return "3";
        throw new Exception("Wrong target device family");
    }

    internal static readonly NPath[] kSymlinkTrampolineIgnoreList = new NPath[]
    {
        "Classes/CrashReporter.h",
        "Classes/Native/*",
        "Classes/Prefix.pch",
        "Classes/Preprocessor.h",
        "Classes/RedefinePlatforms.h",
        "Classes/UndefinePlatforms.h",
        "Classes/Unity/InternalProfiler.h",
        "Classes/Unity/IUnityGraphics.h",
        "Classes/Unity/IUnityGraphicsMetal.h",
        "Classes/Unity/IUnityInterface.h",
        "Data/unity default resources",
        "MainApp/*",
        "process_symbols.sh",
        "Unity-iPhone Tests/*",
        "UnityFramework/*",
    };

    /// <summary>
    /// Repoints existing file references under Classes to the trampoline sources in place. It first
    /// appends source and source/Classes to the framework target's header search paths, reading the
    /// current value so existing paths are kept. Then each file under Classes, found recursively,
    /// is made relative to source, for example "&lt;source&gt;/Classes/UI/Foo.h" becomes
    /// "Classes/UI/Foo.h". That reference is looked up by its project path and replaced with the
    /// absolute file.
    /// </summary>
    public void SymlinkTrampoline(NPath source, bool platformSupportsSymlink)
    {
        if (!platformSupportsSymlink)
            return;

        // xcode does not return .h files on ReadProject, so we list all files in the directory and add them
        // to search path and both known files and files ref lists

        string frameworkTargetGuid = GetUnityFrameworkTargetGuid();

        SetBuildProperty(
            frameworkTargetGuid,
            "HEADER_SEARCH_PATHS",
            $"{GetBuildPropertyForAnyConfig(frameworkTargetGuid, "HEADER_SEARCH_PATHS")} {source} {source}/Classes");

        var headersPath = $"{source}/Classes".ToNPath();

        foreach (var path in headersPath.Files(true))
        {
            var relPath = path.RelativeTo(source);
            if (kSymlinkTrampolineIgnoreList.Any(filter => iOSPlayerBuildProgram.PathMatchesFilter(relPath, filter)))
                continue;
            var fileGuid = FindFileGuidByProjectPath(relPath.ToString());
            ReplaceFile(fileGuid, path.ToString(), PBXSourceTree.Absolute);
        }
    }

    /// <summary>
    /// None of this runs until the returned sequence is enumerated. Enumeration applies every edit
    /// and yields one text file with the serialized project. It consumes m_FilesToRemove, so all
    /// AddFile calls must come first, or files that were re-added would be deleted.
    /// </summary>
    internal IEnumerable<NPath> SetupWriteProject(NPath targetFile, iOSFeatureValidator featureValidator, ObjectsFromDisk inputData)
    {
        // All four configs come from the same deserialized input, so each must be present in it.
        var iOSConfig = inputData.Get<iOSPlayerBuildConfig>();
        var playerBuildConfig = inputData.Get<PlayerBuildConfig>();
        var editorConfig = inputData.Get<ConfigurationData>();
        var il2CppConfig = inputData.Get<Il2CppConfig>();

        // The bundle identifier is set only on the main app target.
        SetBuildProperty(m_MainTarget, "PRODUCT_BUNDLE_IDENTIFIER", playerBuildConfig.ApplicationIdentifier);

        // remove files that have to be replaced
        foreach (NPath toRemove in m_FilesToRemove)
            RemoveFile(FindFileGuidByProjectPath(toRemove.ToString()));

        // After the leftover old files are removed, every file in the Libraries group ending in
        // ".dll.s" is dropped as well, so none stay behind from an earlier build.
        List<string> asmFiles = GetGroupChildrenFiles("Libraries");
        foreach (string name in asmFiles)
        {
            if (name.EndsWith(".dll.s"))
                RemoveFile(FindFileGuidByProjectPath("Libraries/" + name));
        }

        // add user frameworks
        foreach(var framework in iOSConfig.Frameworks)
            AddFrameworkToProject(m_FrameworkTarget, framework, false);

        // sync capabilities related frameworks with our dependency walker results
        // or rather remove framework if it was added but no feature requested it
        SyncAdditionalNeededFramework(iOSConfig.Frameworks, m_FrameworkTarget, featureValidator.GameCenter, "GameKit.framework", false);
        // ReplayKit and StoreKit are linked weakly, while GameKit and CoreLocation are linked
        // normally. Each one depends on whether the feature validator detected its feature.
        SyncAdditionalNeededFramework(iOSConfig.Frameworks, m_FrameworkTarget, featureValidator.ReplayKit, "ReplayKit.framework", true);
        SyncAdditionalNeededFramework(iOSConfig.Frameworks, m_FrameworkTarget, featureValidator.StoreKit, "StoreKit.framework", true);
        SyncAdditionalNeededFramework(iOSConfig.Frameworks, m_FrameworkTarget, featureValidator.Location, "CoreLocation.framework", false);
        // tvOS always links GameController strongly. iOS links it weakly, and only if the
        // controller feature is used or the new input system is on.
        if (iOSConfig.TvOSEnabled)
            SyncAdditionalNeededFramework(iOSConfig.Frameworks, m_FrameworkTarget, true, "GameController.framework", false);
        else
            SyncAdditionalNeededFramework(iOSConfig.Frameworks, m_FrameworkTarget, featureValidator.Controller || playerBuildConfig.UseNewInputSystem, "GameController.framework", true);

        // A single architecture is built: x86_64 for the simulator and arm64 for devices.
        SetBuildProperty(m_BuildTargets, "ARCHS", iOSConfig.Simulator ? "x86_64" : "arm64");

        // tvOS settings
        if (iOSConfig.TvOSEnabled)
        {
            string targetPlatform = iOSConfig.Simulator ? "appletvsimulator" : "appletvos";
            // The iphoneos-scoped signing identity is swapped for an appletvos-scoped one.
            // SUPPORTED_PLATFORMS is removed before it is added, so only the chosen platform
            // remains. The deployment target moves from the iOS key to the tvOS key.
            RemoveBuildProperty(m_BuildTargets, "CODE_SIGN_IDENTITY[sdk=iphoneos*]");
            SetBuildProperty(m_BuildTargets, "CODE_SIGN_IDENTITY[sdk=appletvos*]", "iPhone Developer");
            SetBuildProperty(m_AllProjectTargets, "SDKROOT", targetPlatform);
            RemoveBuildProperty(m_AllProjectTargets, "SUPPORTED_PLATFORMS");
            AddBuildProperty(m_AllProjectTargets, "SUPPORTED_PLATFORMS", targetPlatform);

            RemoveBuildProperty(m_BuildTargets, "IPHONEOS_DEPLOYMENT_TARGET");
            SetBuildProperty(m_BuildTargets, "TVOS_DEPLOYMENT_TARGET", iOSConfig.TargetOSVersion);

            // remove the iOS only framework
            RemoveFrameworkFromProject(m_FrameworkTarget, "CoreMotion.framework");
            RemoveFrameworkFromProject(m_TestTarget, "CoreMotion.framework");
            // Removes the two-token sequence "-weak_framework CoreMotion" from the linker flags,
            // matching the framework removal above.
            RemoveBuildPropertyValueList(m_FrameworkAndTestTargets, "OTHER_LDFLAGS", new[] { "-weak_framework", "CoreMotion" });
        }
        else // iOS settings
        {
            // Sets the same SDK and platform values for iOS, choosing between the simulator and
            // device SDK.
            string targetPlatform = iOSConfig.Simulator ? "iphonesimulator" : "iphoneos";
            SetBuildProperty(m_AllProjectTargets, "SDKROOT", targetPlatform);
            RemoveBuildProperty(m_AllProjectTargets, "SUPPORTED_PLATFORMS");
            AddBuildProperty(m_AllProjectTargets, "SUPPORTED_PLATFORMS", targetPlatform);
            SetBuildProperty(m_BuildTargets, "IPHONEOS_DEPLOYMENT_TARGET", iOSConfig.TargetOSVersion);
        }

        // project wide
        SetBuildProperty(m_ProjectTarget, "PRODUCT_NAME_APP", playerBuildConfig.ProductName);

        SetBuildProperty(m_BuildTargets, "TARGETED_DEVICE_FAMILY", GetTargetDeviceFamily(iOSConfig));

        SetBuildProperty(m_BuildTargets, "UNITY_RUNTIME_VERSION", editorConfig.UnityVersion);
        SetBuildProperty(m_BuildTargets, "UNITY_SCRIPTING_BACKEND", "il2cpp");

        // The manual profile UUID comes from the tvOS settings or the iOS settings, depending on
        // the platform.
        string provisioningProfileUUID = iOSConfig.TvOSEnabled
            ? iOSConfig.TvOSManualProvisioningProfileUUID
            : iOSConfig.IOSManualProvisioningProfileUUID;

        bool shouldOverwriteProvisioningSettings = true;

        // In append mode the existing signing is kept when automatic signing has no team ID, or
        // manual signing has no profile UUID. Outside append mode the signing settings are always
        // overwritten.
        if (iOSConfig.AppendMode)
        {
            if (iOSConfig.AutomaticallySignBuild && iOSConfig.AppleDeveloperTeamID == "")
                shouldOverwriteProvisioningSettings = false;

            if (!iOSConfig.AutomaticallySignBuild && provisioningProfileUUID == "")
                shouldOverwriteProvisioningSettings = false;
        }
        
        if (shouldOverwriteProvisioningSettings)
        {
            SetBuildProperty(m_MainAndTestTargets, "DEVELOPMENT_TEAM", iOSConfig.AppleDeveloperTeamID);

            if (!iOSConfig.AutomaticallySignBuild)
            {
                // The stored type is an integer and is cast to the enum. The local profile lookup
                // may find nothing.
                ProvisioningProfileType provisioningProfileType = (ProvisioningProfileType)(iOSConfig.TvOSEnabled
                    ? iOSConfig.TvOSManualProvisioningProfileType
                    : iOSConfig.IOSManualProvisioningProfileType);

                ProvisioningProfile localProvisioningProfile =
                    ProvisioningProfile.FindLocalProfileByUUID(provisioningProfileUUID, null);

                // A type of Automatic is resolved from the locally installed profile, or becomes
                // Development if none is found. An explicit type that differs from the local
                // profile only raises a warning, and the configured type is still used.
                if (provisioningProfileType == ProvisioningProfileType.Automatic)
                {
                    if (localProvisioningProfile != null)
                        provisioningProfileType = localProvisioningProfile.type;
                    else
                        provisioningProfileType = ProvisioningProfileType.Development;
                }
                else if (localProvisioningProfile != null && provisioningProfileType != localProvisioningProfile.type)
                {
                    PlayerBuildProgramBase.EmitWarning(
                        $"The locally available provisioning profile {provisioningProfileUUID} uses a {localProvisioningProfile.type} certificate, but it's type is set to {provisioningProfileType} in Player Settings.\nPlease make sure that the correct type is set or change it to Automatic");
                }

                SetBuildProperty(m_MainTarget, "PROVISIONING_PROFILE_APP", provisioningProfileUUID);
                // The identity key is scoped to the SDK. For example, a manual Distribution
                // profile on iOS writes CODE_SIGN_IDENTITY[sdk=iphoneos*] = "iPhone Distribution".
                SetBuildProperty(m_MainTarget,
                    $"CODE_SIGN_IDENTITY[sdk={(iOSConfig.TvOSEnabled ? "appletvos" : "iphoneos")}*]",
                    GetCodeSignIdentityValue(provisioningProfileType));
                SetTargetAttributes("ProvisioningStyle", "Manual");
            }
            else
            {
                SetBuildProperty(m_MainTarget, "PROVISIONING_PROFILE_APP", "Automatic");
                SetTargetAttributes("ProvisioningStyle", "Automatic");
                SetBuildProperty(m_MainTarget, "PROVISIONING_PROFILE_APP", "");
            }
        }

        SetBuildProperty(m_BuildTargets, "LD_GENERATE_MAP_FILE", "YES");

        // Disable bitcode for simulator.
        if (iOSConfig.Simulator)
        {
            // Simulator builds turn bitcode off at project level and drop the static library
            // reference. The dylib reference is then copied in a "Copy Shared Libraries" phase on
            // the framework target.
            SetBuildProperty(m_ProjectTarget, "ENABLE_BITCODE", "NO");
            RemoveFile(FindFileGuidByProjectPath("Libraries/libiPhone-lib.a"));
            var libGuid = FindFileGuidByProjectPath("Libraries/libiPhone-lib.dylib");
            var copyBuildPhaseId = AddCopyFilesBuildPhase(m_FrameworkTarget, "Copy Shared Libraries", "", "6");
            var copyPhase = copyFiles[copyBuildPhaseId];
            var copyFileData = FindFrameworkByFileGuid(copyPhase, libGuid);
            // A build file is created only if the dylib is not in that phase yet, so appending
            // again adds no duplicate. The new entry is signed on copy.
            if (copyFileData == null)
            {
                copyFileData = PBXBuildFileData.CreateFromFile("Copy", libGuid, false, null);
                BuildFilesAdd(m_FrameworkTarget, copyFileData);
                copyPhase.files.AddGUID(copyFileData.guid);
                copyFileData.codeSignOnCopy = true;
            }
        }

        SetBuildProperty(m_MainTarget,"ENABLE_ON_DEMAND_RESOURCES", iOSConfig.UseOnDemandResources ? "YES" : "NO");

        // The initial install tags are cleared and added again from the config, so tags from
        // earlier builds do not pile up.
        RemoveBuildProperty(m_MainTarget, "ON_DEMAND_RESOURCES_INITIAL_INSTALL_TAGS");

        foreach(var tag in iOSConfig.InitialInstallTags)
            AddBuildProperty(m_MainTarget, "ON_DEMAND_RESOURCES_INITIAL_INSTALL_TAGS", tag);

        // Each flag is either added or removed depending on the config. Switching between
        // simulator and device, or turning on-demand resources on or off between appended builds,
        // therefore undoes the earlier edit. For example, a device build removes
        // "-DTARGET_IPHONE_SIMULATOR=1" left by a simulator build.
        var cflagsToAdd = new List<string>();
        var cflagsToRemove = new List<string>();
        var ldflagsToAdd = new List<string>();
        var ldflagsToRemove = new List<string>();
        string simulatorFlag = iOSConfig.TvOSEnabled == false ? "TARGET_IPHONE_SIMULATOR" : "TARGET_TVOS_SIMULATOR";

        if (iOSConfig.Simulator)
        {
            cflagsToAdd.Add($"-D{simulatorFlag}=1");
            ldflagsToAdd.Add("-Wl,-undefined,dynamic_lookup,-all_load");
        }
        else
        {
            cflagsToRemove.Add($"-D{simulatorFlag}=1");
            ldflagsToRemove.Add("-Wl,-undefined,dynamic_lookup,-all_load");
        }

        if (iOSConfig.Simulator)
        {
            // When linking libil2cpp, we force il2cpp_* symbols to be exported because of way xcode
            // trashes symbols when we link with the static mono version. The proper fix would be to
            // call into initial function from trampoline.
            ldflagsToAdd.Add("-Wl,-exported_symbol,_il2cpp_*");
        }

        // force not strict overflow to make il2cpp output code compile
        cflagsToAdd.Add("-fno-strict-overflow");

        // Passes the release, major and minor parts of the numeric editor version to native code
        // as preprocessor defines.
        cflagsToAdd.Add($"-DUNITY_VERSION_VER={editorConfig.UnityVersionNumeric.Release}");
        cflagsToAdd.Add($"-DUNITY_VERSION_MAJ={editorConfig.UnityVersionNumeric.Major}");
        cflagsToAdd.Add($"-DUNITY_VERSION_MIN={editorConfig.UnityVersionNumeric.Minor}");

        if (iOSConfig.UseOnDemandResources)
            cflagsToAdd.Add("-DENABLE_IOS_ON_DEMAND_RESOURCES");
        else
            cflagsToRemove.Add("-DENABLE_IOS_ON_DEMAND_RESOURCES");

        // The compiler and linker flag edits apply only to the framework target.
        UpdateBuildProperty(m_FrameworkTarget, "OTHER_CFLAGS", cflagsToAdd.ToArray(), cflagsToRemove.ToArray());
        UpdateBuildProperty(m_FrameworkTarget, "OTHER_LDFLAGS", ldflagsToAdd.ToArray(), ldflagsToRemove.ToArray());

        string[] warnAdd = { "-Wno-missing-declarations" };
        string[] warnRemove = { };
        UpdateBuildProperty(m_FrameworkTarget, "WARNING_CFLAGS", warnAdd, warnRemove);

        // These should be used only for AOT generated code (il2cppOutputDir)
        List<string> il2cppHeaderPaths = new List<string>
        {
            "$(SRCROOT)/Classes/Native",
            "$(SRCROOT)/Libraries/bdwgc/include",
            "$(SRCROOT)/Il2CppOutputProject/IL2CPP/libil2cpp/",
            "$(SRCROOT)/Il2CppOutputProject/IL2CPP/libil2cpp/pch",
            "$(SRCROOT)/Il2CppOutputProject/IL2CPP/external/baselib/Include",
            "$(SRCROOT)/Il2CppOutputProject/IL2CPP/external/baselib/Platforms/IOS/Include"
        };
        if (iOSConfig.TvOSEnabled)
            il2cppHeaderPaths.Add("$(SRCROOT)/Libraries/external/baselib/Platforms/TvOS/Include");
        else
            il2cppHeaderPaths.Add("$(SRCROOT)/Libraries/external/baselib/Platforms/IOS/Include");

        // C++ exceptions and the il2cpp header paths are set only on the framework target. Passing
        // null as the removal list leaves existing header paths alone.
        SetBuildProperty(m_FrameworkTarget, "GCC_ENABLE_CPP_EXCEPTIONS", "YES");
        UpdateBuildProperty(m_FrameworkTarget, "HEADER_SEARCH_PATHS", il2cppHeaderPaths, null);

        if (playerBuildConfig.Services.EnableCrashReporting &&
            !String.IsNullOrEmpty(iOSConfig.CrashReporting.SignedUrlSourceUrl))
        {
            // Each symbol-processing phase is added only if no phase with that name exists, so
            // appended projects do not get duplicates. Both phases run process_symbols.sh with the
            // DWARF binary inside the dSYM as input.
            if (ShellScriptByName(m_MainTarget, "Unity Process symbols for Unity-iPhone") == null)
            {
                AddShellScriptBuildPhase(
                    m_MainTarget,
                    "Unity Process symbols for Unity-iPhone",
                    "/bin/sh",
                    "\"$PROJECT_DIR/process_symbols.sh\"",
                    new List<string> { "$DWARF_DSYM_FOLDER_PATH/$DWARF_DSYM_FILE_NAME/Contents/Resources/DWARF/$EXECUTABLE_NAME" }
                );
            }

            if (ShellScriptByName(m_FrameworkTarget, "Unity Process symbols for UnityFramework") == null)
            {
                AddShellScriptBuildPhase(
                    m_FrameworkTarget,
                    "Unity Process symbols for UnityFramework",
                    "/bin/sh",
                    "\"$PROJECT_DIR/process_symbols.sh\"",
                    new List<string> { "$DWARF_DSYM_FOLDER_PATH/$DWARF_DSYM_FILE_NAME/Contents/Resources/DWARF/$EXECUTABLE_NAME" }
                );
            }

            // The upload settings go on every target and on the project. The dwarf-with-dsym
            // format makes sure the dSYM input of the scripts is produced, and batch mode makes
            // symbol processing synchronous.
            SetBuildProperty(m_AllProjectTargets, "USYM_UPLOAD_AUTH_TOKEN", iOSConfig.CrashReporting.UploadToken);
            SetBuildProperty(m_AllProjectTargets, "UNITY_CLOUD_PROJECT_ID", iOSConfig.CrashReporting.ProjectId);
            SetBuildProperty(m_AllProjectTargets, "USYM_UPLOAD_URL_SOURCE", iOSConfig.CrashReporting.SignedUrlSourceUrl);
            SetBuildProperty(m_AllProjectTargets, "DEBUG_INFORMATION_FORMAT", "dwarf-with-dsym");
            if (editorConfig.Batchmode)
                SetBuildProperty(m_AllProjectTargets, "SYNCHRONOUS_SYMBOL_PROCESSING", "TRUE");
        }

        // Source build only: Trampoline is built as part of unitypackage otherwise.
        if (playerBuildConfig.InstallIntoBuildsFolder)
        {
            // Adds the external player project as a dependency and inserts a script phase at index
            // 0 of the framework target, so it runs before the other phases of that target. The
            // phase calls jam with each configuration's BUILDARGS.
            string xcodeSourceProject = "";
            string targetName = "";
            bool isSimulator = iOSConfig.Simulator;
            string cpuArchitecture = isSimulator ? "X64" : "";

            if (iOSConfig.TvOSEnabled)
            {
                xcodeSourceProject = "AppleTV";
                targetName = "tvOSPlayer";
            }
            else
            {
                xcodeSourceProject = "iOS";
                targetName = "iOSPlayer";
            }

            PBXProjectExtensions.AddExternalProjectDependency(this, "../../../../Projects/Xcode/"+xcodeSourceProject+".xcodeproj", xcodeSourceProject+".xcodeproj", PBXSourceTree.Source);

            InsertShellScriptBuildPhase(
                0,
                m_FrameworkTarget,
                "SourceBuild",
                "/bin/sh",
                string.Join("\n", new[]
                {
                    "echo 'Building with ' ${BUILDARGS}",
                    "perl ../../../../jam.pl ${BUILDARGS}",
                }));
            // Sets BUILDARGS for each build target and each configuration. The name gets "X64" on
            // the simulator and "NoDevelopment" for Release configs in non-development builds.
            // "debug" is used only for Debug configs of development builds. For a simulator,
            // non-development "Release" config the value is "iOSPlayerX64NoDevelopment
            // -sCONFIG=release".
            foreach (string targetGUID in m_BuildTargets)
            {
                foreach (string configName in BuildConfigNames())
                {
                    string configGuid = BuildConfigByName(targetGUID, configName);
                    string name = targetName;
                    name += cpuArchitecture;
                    string config = configName.Contains("Debug") && playerBuildConfig.Development
                        ? "debug"
                        : "release";
                    if (configName.Contains("Release") && !playerBuildConfig.Development)
                        name += "NoDevelopment";
                    SetBuildPropertyForConfig(configGuid, "BUILDARGS", $"{name} -sCONFIG={config}");
                }
            }
        }

        // Don't create trampoline symlink when appending to existing project.
        // Don't create trampoline symlink on Windows CI.
        if (!iOSConfig.AppendMode && iOSConfig.SymlinkTrampoline)
            SymlinkTrampoline(editorConfig.UnitySourceCodePath + "/PlatformDependent/iPhonePlayer/Trampoline", !HostPlatform.IsWindows);

        // Groups are sorted before serializing, so files added in any order give the same children
        // order.
        Sort();

        DidWriteProject = true;

        yield return TextFile.Setup(targetFile, WriteToString());
    }

    /// <summary>
    /// Append mode reads the existing project.pbxproj through the base reader. Otherwise its text
    /// is read from the same path and parsed, so the file must exist in both cases.
    /// </summary>
    public iOSXcodeProject(NPath path, bool appendMode)
    {
        NPath xcodeProjectPath = $"{path}/project.pbxproj";

        if (appendMode)
            ReadFromFile(xcodeProjectPath.ToString());
        else
            ReadFromString(xcodeProjectPath.ReadAllText());

        m_MainTarget = GetUnityMainTargetGuid();
        m_FrameworkTarget = GetUnityFrameworkTargetGuid();
        m_TestTarget = TargetGuidByName(PBXProject.GetUnityTestTargetName());
        m_ProjectTarget = ProjectGuid();
        m_GameAssemblyTarget = FindTargetGuidByName("GameAssembly");

        // this could be not valid when all targets are removed from PBXProject.
        // in practice this is never the case.
        if (m_MainTarget == null || m_TestTarget == null || m_FrameworkTarget == null || m_GameAssemblyTarget == null)
        {
            // The project GUID is not part of this check. Only the four targets the class needs
            // are required.
            throw new Exception("Deletion any of the Unity Targets is not supported: " +
                $"Main Target:\"{m_MainTarget}\" " +
                $"Unity Test Target: \"{m_TestTarget}\" " +
                $"Unity Framework Target:\"{m_FrameworkTarget}\" " +
                $"Unity GameAssembly Target:\"{m_GameAssemblyTarget}\"");
        }

        m_BuildTargets = new[] { m_FrameworkTarget, m_MainTarget, m_TestTarget };
        m_FrameworkAndTestTargets = new[] { m_FrameworkTarget, m_TestTarget };
        m_MainAndTestTargets = new[] { m_MainTarget, m_TestTarget };
        m_AllProjectTargets = new[] { m_FrameworkTarget, m_MainTarget, m_TestTarget, m_ProjectTarget };
        // The old-file set is the union of the Classes/Native group's file references and the
        // launch-screen files found by project path, turned into NPaths.
        var sources = GetGroupChildrenFilesRefs("Classes/Native");
        var icons = new string[]
            { "LaunchScreen-iPad.xib", "LaunchScreen-iPhone.xib", "LaunchScreen-iPhonePortrait.png", "LaunchScreen-iPhoneLandscape.png", "LaunchScreen-iPad.png", "LaunchScreen.storyboard"};
        m_OldFiles = new HashSet<NPath>(sources.Union(GetFileRefsByProjectPaths(icons)).ToNPaths());
        m_FilesToRemove = new HashSet<NPath>(m_OldFiles);

        // A fresh project starts FRAMEWORK_SEARCH_PATHS at "$(inherited)", and the entries from
        // AddIncludeDirForFile are added after it. In append mode the existing value is kept.
        if (!appendMode)
            SetBuildProperty(m_FrameworkAndTestTargets, "FRAMEWORK_SEARCH_PATHS", "$(inherited)");
    }
}
