using System.IO;
using UnityEditor.iOS.Xcode;
using Xunit;

public class LaunchScreenTests
{
    [Theory]
    [InlineData(0, "", "LaunchScreen-iPad.storyboard", "LaunchScreen-iPad.png")]
    [InlineData(1, "Landscape iPhone launch screen image not provided", "LaunchScreen-iPhone.storyboard", "red=\"0.2\" green=\"0.4\" blue=\"0.6\"", "multiplier=\"0.5\"", "width=\"320\"")]
    [InlineData(4, "Landscape iPhone launch screen image not provided", "LaunchScreen-iPad.storyboard", "red=\"0.6\" green=\"0.4\" blue=\"0.2\"", "constant=\"100\"", "height=\"768\"")]
    [InlineData(2, "Custom xib file for iPad does not exist", "LaunchScreen-iPhone.xib", "<xib/>")]
    [InlineData(5, "", "Logo.png", "logo")]
    public void EachTypeForiPhoneAndiPad(int type, string warning, string file, params string[] parts)
    {
        var b = new BuildRun();
        b.iOS["IPhoneLaunchScreenType"] = b.iOS["IPadLaunchScreenType"] = type;
        b.iOS["IPhoneLaunchScreenBackgroundColor"] = "#336699";
        b.iOS["IPadLaunchScreenBackgroundColor"] = "#996633";
        b.iOS["IPhonePortraitWidth"] = 320;
        b.iOS["IPadHeight"] = 768;
        b.iOS["LaunchScreenFillPct"] = 50;
        b.iOS["IPhoneLaunchScreenCustomXibPath"] = "Assets/L.xib";
        b.iOS["IPadLaunchScreenCustomXibPath"] = "Assets/No.xib";
        b.iOS["IPhoneLaunchScreenCustomStoryboardPath"] = b.iOS["IPadLaunchScreenCustomStoryboardPath"] = "Assets/L.storyboard";
        b.Write("Temp/StagingArea/LaunchScreen-iPhonePortrait.png", "");
        b.Write("Temp/StagingArea/LaunchScreen-iPad.png", "");
        b.Write("Assets/L.xib", "<xib/>");
        b.Write("Assets/L.storyboard", "<document><resources><image name=\"Logo.png\"/></resources></document>");
        b.Write("Assets/Logo.png", "logo");

        Assert.Contains(warning, b.Run());
        foreach (var part in parts)
            Assert.Contains(part, b.Read(file));
        Assert.Equal(type is 0 or 1 or 4, File.Exists(b.Dst("LaunchScreen-iPad.png")));
        Assert.Equal(type == 2 ? null : "LaunchScreen-iPad", (b.InfoPlist()["UILaunchStoryboardName~ipad"] as PlistElementString)?.value);
    }
}
