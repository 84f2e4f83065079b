/*
 * Runs a build with the Simulator option set and checks the generated Xcode project. It expects
 * dynamic engine API sources and the dynamic-player define to be present. It also expects
 * simulator architecture, SDK and compiler and linker flags, with bitcode turned off. The player
 * library must be linked as a dylib that is copied and code-signed by a copy-files phase instead
 * of as the static archive.
 */
using System.IO;
using Xunit;

public class SimulatorBuildTests
{
    [Fact]
    public void SimulatorBuildUsesTheDynamicPlayer()
    {
        var build = new BuildRun();
        build.iOS["Simulator"] = true;
        build.Run();

        Assert.True(File.Exists(build.Dst("Classes/DynamicLibEngineAPI.mm")));
        Assert.True(File.Exists(build.Dst("Classes/DynamicLibEngineAPI-functions.h")));
        Assert.Contains("#define UNITY_USES_DYNAMIC_PLAYER_LIB 1", build.Read("Classes/Preprocessor.h"));
        Assert.Equal("x86_64", build.Setting("Unity-iPhone", "ARCHS"));
        Assert.Equal("iphonesimulator", build.Setting("UnityFramework", "SDKROOT"));
        Assert.Contains("-DTARGET_IPHONE_SIMULATOR=1", build.Setting("UnityFramework", "OTHER_CFLAGS"));
        Assert.Contains("-Wl,-undefined,dynamic_lookup,-all_load", build.Setting("UnityFramework", "OTHER_LDFLAGS"));

        var xcode = build.Xcode();
        Assert.Equal("NO", xcode.GetBuildPropertyForAnyConfig(xcode.ProjectGuid(), "ENABLE_BITCODE"));
        // The static archive must not be in the project at all, so only the dylib can satisfy the
        // player link.
        Assert.Null(xcode.FindFileGuidByProjectPath("Libraries/libiPhone-lib.a"));
        var dylib = xcode.FindFileGuidByProjectPath("Libraries/libiPhone-lib.dylib");
        // The returned guid indexes copyFiles; the code-sign check below only passes if this phase
        // already holds an entry for the dylib.
        var phase = xcode.copyFiles[xcode.AddCopyFilesBuildPhase(xcode.GetUnityFrameworkTargetGuid(), "Copy Shared Libraries", "", "6")];
        Assert.True(File.Exists(build.Dst("Libraries/libiPhone-lib.dylib")));
        Assert.True(xcode.FindFrameworkByFileGuid(phase, dylib).codeSignOnCopy);
    }
}
