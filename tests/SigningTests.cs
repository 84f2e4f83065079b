using System;
using System.IO;
using Xunit;

public class SigningTests
{
    [Theory, InlineData(0, "iPhone Distribution", false), InlineData(1, "iPhone Developer", true)]
    public void ManualSigningUsesTheProfile(int type, string identity, bool warns)
    {
        var b = new BuildRun();
        b.iOS["AutomaticallySignBuild"] = false;
        b.iOS["AppleDeveloperTeamID"] = "TEAM42";
        b.iOS["IOSManualProvisioningProfileUUID"] = "u-1";
        b.iOS["IOSManualProvisioningProfileType"] = type;
        var home = Environment.GetEnvironmentVariable("HOME");
        Environment.SetEnvironmentVariable("HOME", b.In("home"));
        b.Write("home/Library/MobileDevice/Provisioning Profiles/u-1.mobileprovision",
            "\u0030\u0082sig<?xml version=\"1.0\"?><plist version=\"1.0\"><dict><key>Entitlements</key><dict><key>get-task-allow</key><false/></dict></dict></plist>\u0001");
        try
        {
            Assert.Equal(warns, b.Run().Contains("warning: The locally available provisioning profile u-1 uses a Distribution"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", home);
        }
        Assert.Equal("TEAM42", b.Setting("Unity-iPhone", "DEVELOPMENT_TEAM"));
        Assert.Equal("u-1", b.Setting("Unity-iPhone", "PROVISIONING_PROFILE_APP"));
        Assert.Equal(identity, b.Setting("Unity-iPhone", "CODE_SIGN_IDENTITY[sdk=iphoneos*]"));
        Assert.Contains("ProvisioningStyle = Manual", b.Read("Unity-iPhone.xcodeproj/project.pbxproj"));
    }
}
