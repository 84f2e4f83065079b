/*
 * Builds with only tvOS enabled and checks that the Apple TV player library, the staged asset
 * catalog and tv launch images reach the output. It also checks that Info.plist declares the
 * MicroGamepad controller profile. The project must target appletvos with tvOS 13.0 and device
 * family 3, and link GameController but not CoreMotion.
 */
using System.IO;
using UnityEditor.iOS.Xcode;
using Xunit;

public class TvOSBuildTests
{
    [Fact]
    public void TvOSBuildTargetsAppleTV()
    {
        var build = new BuildRun();
        build.iOS["TvOSEnabled"] = true;
        build.iOS["IPhoneEnabled"] = build.iOS["IPadEnabled"] = false;
        build.iOS["EditorTrampoline"] = build.CopyTrampoline("Trampoline");
        // The placeholder text lets the test confirm by content that this library is the one
        // written as libiPhone-lib.a.
        build.Write("Trampoline/Libraries/libunity-appletv-il2cpp.a", "tv player");
        // Staged asset catalog contents must be carried into the output unchanged, checked by
        // reading them back below.
        build.Write("Temp/StagingArea/UnityImages.xcassets/Contents.json", "{}");
        build.Run();

        var launch = "Unity-iPhone/Images.xcassets/LaunchImage.launchimage/";
        Assert.Equal("tv player", build.Read("Libraries/libiPhone-lib.a"));
        Assert.Equal("{}", build.Read("UnityImages.xcassets/Contents.json"));
        Assert.True(File.Exists(build.Dst(launch + "LaunchImage-tv@2x.png")));
        Assert.Contains("\"filename\" : \"LaunchImage-tv.png\"", build.Read(launch + "Contents.json"));
        // GCSupportedGameControllers holds an array of dictionaries; only the first entry's
        // ProfileName is checked.
        Assert.Equal("MicroGamepad", BuildRun.Str(((PlistElementDict)BuildRun.Arr(build.InfoPlist()["GCSupportedGameControllers"])[0])["ProfileName"]));

        Assert.Equal("appletvos", build.Setting("UnityFramework", "SDKROOT"));
        Assert.Equal("13.0", build.Setting("Unity-iPhone", "TVOS_DEPLOYMENT_TARGET"));
        Assert.Equal("3", build.Setting("Unity-iPhone", "TARGETED_DEVICE_FAMILY"));
        Assert.DoesNotContain("CoreMotion", build.Setting("UnityFramework", "OTHER_LDFLAGS"));
        var xcode = build.Xcode();
        var framework = xcode.GetUnityFrameworkTargetGuid();
        Assert.NotNull(xcode.BuildFilesGetForSourceFile(framework, xcode.FindFileGuidByProjectPath("Frameworks/GameController.framework")));
        // CoreMotion must be absent both from linker flags and from the framework target's build
        // files.
        Assert.Null(xcode.BuildFilesGetForSourceFile(framework, xcode.FindFileGuidByProjectPath("Frameworks/CoreMotion.framework")));
    }
}
