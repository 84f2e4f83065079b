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
        b.Write("Temp/StagingArea/Icon-iPhone-60@3x.png", "staged");
        b.Run();

        const string set = "Unity-iPhone/Images.xcassets/AppIcon.appiconset/";
        var images = JObject.Parse(b.Read(set + "Contents.json"))["images"].Select(i => $"{i["idiom"]} {i["size"]} {i["scale"]} {i["filename"]}").ToArray();
        Assert.Equal(9, images.Length);
        Assert.Contains("iphone 60x60 3x Icon-iPhone-60@3x.png", images);
        Assert.Contains("ios-marketing 1024x1024 1x Icon-iOSMarketing-1024@1x.png", images);
        Assert.DoesNotContain(images, i => i.StartsWith("ipad"));
        Assert.Equal("staged", b.Read(set + "Icon-iPhone-60@3x.png"));
        Assert.True(System.IO.File.Exists(b.Dst(set + "Icon-iPhone-20@2x.png")));
        Assert.False(System.IO.File.Exists(b.Dst(set + "Icon-iPad-83.5@2x.png")));
    }
}
