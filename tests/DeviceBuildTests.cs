using System.IO;
using UnityEditor.iOS.Xcode;
using Xunit;

public class DeviceBuildTests
{
    [Fact]
    public void DeviceBuildWritesTheXcodeProject()
    {
        var build = new BuildRun();
        build.iOS["IPadEnabled"] = false;
        build.iOS["BackgroundMode"] = new Newtonsoft.Json.Linq.JArray("audio");
        build.Run();

        Assert.True(File.Exists(build.Dst("Classes/main.mm")));
        Assert.False(File.Exists(build.Dst("Libraries/libiPhone-lib-il2cpp.a")));
        Assert.True(File.Exists(build.Dst("Libraries/libil2cpp.a")));
        Assert.Equal("game data", build.Read("Data/data.unity3d"));
        Assert.Contains("#define PLATFORM_IOS 1", build.Read("Classes/Preprocessor.h"));
        Assert.Contains("#define PLATFORM_TVOS 0", build.Read("Classes/Preprocessor.h"));
        Assert.Contains("#define ENABLE_INTERNAL_PROFILER 0", build.Read("Classes/Unity/InternalProfiler.h"));
        Assert.Contains("UnityEnableGyroscope(false)", build.Read("Libraries/RegisterFeatures.cpp"));
        Assert.Contains("buildConfiguration=\"ReleaseForRunning\"", build.Read("Unity-iPhone.xcodeproj/xcshareddata/xcschemes/Unity-iPhone.xcscheme"));

        var plist = build.InfoPlist();
        Assert.Equal("1.0", BuildRun.Str(plist["CFBundleShortVersionString"]));
        Assert.Equal("Example", BuildRun.Str(plist["CFBundleDisplayName"]));
        Assert.Equal("UIInterfaceOrientationLandscapeLeft", BuildRun.Str(BuildRun.Arr(plist["UISupportedInterfaceOrientations"])[1]));
        Assert.Equal("audio", BuildRun.Str(BuildRun.Arr(plist["UIBackgroundModes"])[0]));
        Assert.Equal("example", BuildRun.Str(BuildRun.Arr(((PlistElementDict)BuildRun.Arr(plist["CFBundleURLTypes"])[0])["CFBundleURLSchemes"])[0]));
        Assert.True(((PlistElementBoolean)((PlistElementDict)plist["NSAppTransportSecurity"])["NSAllowsArbitraryLoads"]).value);
        Assert.Null(plist["UILaunchStoryboardName~ipad"]);

        Assert.Equal("com.example.game", build.Setting("Unity-iPhone", "PRODUCT_BUNDLE_IDENTIFIER"));
        Assert.Equal("iphoneos", build.Setting("UnityFramework", "SDKROOT"));
        Assert.Equal("arm64", build.Setting("Unity-iPhone", "ARCHS"));
        Assert.Equal("13.0", build.Setting("Unity-iPhone", "IPHONEOS_DEPLOYMENT_TARGET"));
        Assert.Equal("1", build.Setting("Unity-iPhone", "TARGETED_DEVICE_FAMILY"));
        Assert.Contains("-DUNITY_VERSION_MAJ=2023", build.Setting("UnityFramework", "OTHER_CFLAGS"));
        Assert.Contains("$(SRCROOT)/Libraries/external/baselib/Platforms/IOS/Include", build.Setting("UnityFramework", "HEADER_SEARCH_PATHS"));
    }
}
