using System;
using System.IO;
using UnityEditor.iOS.Xcode;
using Xunit;

public class RulesTests
{
    static Exception RunFails(BuildRun build) => Assert.ThrowsAny<Exception>(() => build.Run());

    [Fact]
    public void RebuildRefusesAProjectMissingAUnityTarget()
    {
        var build = new BuildRun();
        build.Run();
        var pbxproj = build.Dst("Unity-iPhone.xcodeproj/project.pbxproj");
        File.WriteAllText(pbxproj, File.ReadAllText(pbxproj).Replace("name = GameAssembly;", "name = Renamed;"));

        build.iOS["AppendMode"] = true;
        Assert.Contains("Deletion any of the Unity Targets is not supported", RunFails(build).Message);
    }

    [Fact]
    public void BuildWithNoDeviceEnabledFails()
    {
        var build = new BuildRun();
        build.iOS["IPhoneEnabled"] = false;
        build.iOS["IPadEnabled"] = false;
        Assert.Equal("Wrong target device family", RunFails(build).Message);
    }

    [Fact]
    public void PluginOfUnknownKindIsWarnedAboutAndNotAddedToTheProject()
    {
        var build = new BuildRun();
        build.Write("Assets/Plugins/iOS/notes.foo", "notes");
        build.Player["Plugins"] = Newtonsoft.Json.Linq.JArray.Parse("[{\"AssetPath\": \"Assets/Plugins/iOS/notes.foo\"}]");
        Assert.Contains("warning: Unknown file extension: .foo", build.Run());
        Assert.Equal("notes", build.Read("Libraries/Plugins/iOS/notes.foo"));
        Assert.Null(build.Xcode().FindFileGuidByProjectPath("Libraries/Plugins/iOS/notes.foo"));
    }

    [Fact]
    public void DebugConfigRunsTheSchemeWithMetalCaptureAndNoValidation()
    {
        var build = new BuildRun();
        build.iOS["DebugConfig"] = true;
        build.Run();
        var scheme = build.Read("Unity-iPhone.xcodeproj/xcshareddata/xcschemes/Unity-iPhone.xcscheme");
        Assert.Matches("<LaunchAction (?=[^>]*buildConfiguration=\"Debug\")(?=[^>]*enableGPUValidationMode=\"1\")[^>]*enableGPUFrameCaptureMode=\"1\"", scheme);
    }
}
