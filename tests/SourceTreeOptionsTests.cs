/*
 * Builds with source and trampoline symlinking and install-into-builds-folder enabled, against a
 * trampoline copy and a source tree inside the test folder. It then checks that outputs link or
 * refer back into those trees instead of being copied. It also checks header search paths, that a
 * SourceBuild script phase runs first in the framework target, both build-argument variants, and a
 * project reference to iOS.xcodeproj.
 */
using System.IO;
using Xunit;

public class SourceTreeOptionsTests
{
    [Fact]
    public void SourceTreeOptionsLinkTheSources()
    {
        var build = new BuildRun();
        build.iOS["SymlinkSources"] = build.iOS["SymlinkTrampoline"] = build.Player["InstallIntoBuildsFolder"] = true;
        build.iOS["EditorTrampoline"] = build.CopyTrampoline("Trampoline");
        build.Editor["UnitySourceCodePath"] = build.In("Src");
        var source = build.CopyTrampoline("Src/PlatformDependent/iPhonePlayer/Trampoline");
        build.Run();

        // LinkTarget is the relative symlink text, so the output file must be a link back into the
        // trampoline copy.
        Assert.Equal("../../../Trampoline/Libraries/baselib.a", new FileInfo(build.Dst("Libraries/baselib.a")).LinkTarget);
        // main.mm is not placed in the output; the project file reference must point into the
        // source tree instead.
        Assert.False(File.Exists(build.Dst("Classes/main.mm")));
        var xcode = build.Xcode();
        var framework = xcode.GetUnityFrameworkTargetGuid();
        Assert.Equal($"{source}/Classes/main.mm", xcode.FileRefsGet(xcode.FindFileGuidByProjectPath("Classes/main.mm")).path);
        Assert.EndsWith($" {source} {source}/Classes", xcode.GetBuildPropertyForAnyConfig(framework, "HEADER_SEARCH_PATHS"));

        var text = build.Read("Unity-iPhone.xcodeproj/project.pbxproj");
        // The regex requires the SourceBuild script guid to be the first entry of a buildPhases
        // list.
        Assert.Matches($@"buildPhases = \(\s*{xcode.ShellScriptByName(framework, "SourceBuild")},", text);
        Assert.Equal("iOSPlayer -sCONFIG=release", build.Setting("UnityFramework", "BUILDARGS"));
        Assert.Contains("BUILDARGS = \"iOSPlayerNoDevelopment -sCONFIG=release\"", text);
        Assert.Contains($"ProjectRef = {xcode.FindFileGuidByProjectPath("iOS.xcodeproj")};", text);
    }
}
