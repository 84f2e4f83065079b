using System.IO;
using UnityEditor.iOS.Xcode;
using Xunit;

public class AppendModeTests
{
    [Fact]
    public void RebuildKeepsUserChanges()
    {
        var build = new BuildRun();
        build.iOS["AppleDeveloperTeamID"] = "TEAM1";
        build.Run();

        // The edits made between the two builds stand for user changes that an append build has to
        // keep.
        var x = build.Xcode();
        x.SetBuildProperty(x.GetUnityMainTargetGuid(), "USER_SETTING", "mine");
        File.WriteAllText(build.Dst("Unity-iPhone.xcodeproj/project.pbxproj"), x.WriteToString());
        var doc = new PlistDocument();
        doc.ReadFromFile(build.Dst("Info.plist"));
        doc.root.SetString("UserKey", "mine");
        File.WriteAllText(build.Dst("Info.plist"), doc.WriteToString());

        // The second build appends with new values. The cleared team ID must not wipe the
        // DEVELOPMENT_TEAM that the first build wrote, as the TEAM1 assertion checks.
        build.iOS["AppendMode"] = true;
        build.iOS["AppleDeveloperTeamID"] = "";
        build.iOS["BundleVersion"] = "2.0";
        build.iOS["TargetOSVersion"] = "14.0";
        build.Run();

        Assert.Equal("mine", build.Setting("Unity-iPhone", "USER_SETTING"));
        Assert.Equal("mine", BuildRun.Str(build.InfoPlist()["UserKey"]));
        Assert.Equal("2.0", BuildRun.Str(build.InfoPlist()["CFBundleShortVersionString"]));
        Assert.Equal("14.0", build.Setting("Unity-iPhone", "IPHONEOS_DEPLOYMENT_TARGET"));
        Assert.Equal("TEAM1", build.Setting("Unity-iPhone", "DEVELOPMENT_TEAM"));
        var xcode = build.Xcode();
        // Each file must still belong to a build phase of its target after the append.
        foreach (var (target, file) in new[] { (xcode.GetUnityMainTargetGuid(), "Data"), (xcode.GetUnityMainTargetGuid(), "Unity-iPhone/Images.xcassets"), (xcode.GetUnityFrameworkTargetGuid(), "Libraries/RegisterFeatures.cpp"), (xcode.GetUnityFrameworkTargetGuid(), "Libraries/Il2CppOptions.cpp") })
            Assert.NotNull(xcode.BuildFilesGetForSourceFile(target, xcode.FindFileGuidByProjectPath(file)));
    }
}
