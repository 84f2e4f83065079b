/*
 * Plain data for an iOS or tvOS player build: device targets, symlinking choices, signing, app
 * metadata and permissions, crash reporting, and launch screen sizes and colours. All fields are
 * public and filled from build input. Array and string defaults are set so that omitted values
 * come out empty rather than null. SymlinkType is declared here, but no field in this class uses
 * it.
 */
using System.Drawing;

public enum SymlinkType
{
    Symlink,
    XcodeReference,
    None,
    SymlinkResolvingNonSymlinkParents
}

public class iOSPlayerBuildConfig
{
    public string EditorTrampoline;
    public bool AppendMode;
    public bool Simulator;
    public bool TvOSEnabled;
    public bool IPhoneEnabled;
    public bool IPadEnabled;
    public string TargetOSVersion;
    public bool SymlinkSources;
    public bool SymlinkTrampoline;
    public bool CopyPluginsCodeInsteadOfSymlink;
    public string[] Frameworks = new string[0];

    public bool AutomaticallySignBuild;
    /// <summary>
    /// The team ID and profile UUIDs start as empty strings, so they are empty rather than null
    /// when the input omits them.
    /// </summary>
    public string AppleDeveloperTeamID = "";
    public string IOSManualProvisioningProfileUUID = "";
    public int IOSManualProvisioningProfileType;
    public string TvOSManualProvisioningProfileUUID = "";
    public int TvOSManualProvisioningProfileType;
    public bool AutomaticallyDetectAndAddCapabilities;

    public bool UseOnDemandResources;
    public string[] InitialInstallTags = new string[0];
    /// <summary>
    /// Starts as an instance whose three string fields are all null until set.
    /// </summary>
    public CrashReportingConfig CrashReporting = new CrashReportingConfig();
    public bool CrashOnUnhandledException;
    public bool LogObjCUncaughtExceptions;
    public bool EnableCrashReportAPI;
    public bool EnableInternalProfiler;
    public bool RenderExtraFrameOnPause;
    public bool ScriptCallOptimizationFastButNoExceptions;
    public bool DebugConfig;

    public string BundleVersion;
    public string BuildNumber;
    public string DisplayName;
    public string[] AvailableOrientationSet = new string[0];
    public bool IsIconPrerendered;
    public bool IsPersistentWifiRequired;
    public bool RequiresFullScreen;
    public bool IsStatusBarHidden;
    public string StatusBarStyle;
    public bool EnableProMotion;
    public string[] BackgroundMode = new string[0];
    public string CameraUsageDescription;
    public string LocationUsageDescription;
    public string MicrophoneUsageDescription;
    public int LoadingActivityIndicatorStyle;
    public bool RequiresARKitSupport;
    public bool TvOSRequireExtendedGameController;
    public bool AllowHttpDownloads;
    public string[] SupportedURLSchemes = new string[0];

    public int IPhoneLaunchScreenType;
    public int IPadLaunchScreenType;
    /// <summary>
    /// System.Drawing.Color stores channels as 0-255. LaunchScreenUpdater's Fill divides each
    /// channel by 255 to get 0..1 template values.
    /// </summary>
    public Color IPhoneLaunchScreenBackgroundColor;
    public Color IPadLaunchScreenBackgroundColor;
    public string IPhoneLaunchScreenCustomXibPath;
    public string IPadLaunchScreenCustomXibPath;
    public string IPhoneLaunchScreenCustomStoryboardPath;
    public string IPadLaunchScreenCustomStoryboardPath;
    public int IPhonePortraitWidth;
    public int IPhonePortraitHeight;
    public int IPhoneLandscapeWidth;
    public int IPhoneLandscapeHeight;
    public int IPadWidth;
    public int IPadHeight;
    public float LaunchScreenFillPct;
    public float LaunchScreenFillSize;

    public class CrashReportingConfig
    {
        public string SignedUrlSourceUrl;
        public string UploadToken;
        public string ProjectId;
    }
}
