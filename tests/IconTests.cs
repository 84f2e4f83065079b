using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

public class IconTests
{
    [Fact]
    public void IconsOfEnabledIdiomsGoIntoAppIconSet()
    {
        var b = new BuildRun();
        b.iOS["IPadEnabled"] = false;
        foreach (var f in new[] { "Icon-iPhone-60@3x.png", "Icon-iPad-83.5@2x.png", "Icon-iOSMarketing-1024@1x.png" })
            b.Write("Temp/StagingArea/" + f, f);
        b.Run();

        const string set = "Unity-iPhone/Images.xcassets/AppIcon.appiconset/";
        var images = JObject.Parse(b.Read(set + "Contents.json"))["images"].Select(i => $"{i["idiom"]} {i["size"]} {i["scale"]} {i["filename"]}");
        Assert.Equal(new[] { "iphone 60x60 3x Icon-iPhone-60@3x.png", "ios-marketing 1024x1024 1x Icon-iOSMarketing-1024@1x.png" }, images);
        Assert.Equal("Icon-iPhone-60@3x.png", b.Read(set + "Icon-iPhone-60@3x.png"));
        Assert.False(System.IO.File.Exists(b.Dst(set + "Icon-iPad-83.5@2x.png")));
    }
}
