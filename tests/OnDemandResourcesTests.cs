using Newtonsoft.Json.Linq;
using Xunit;

public class OnDemandResourcesTests
{
    [Fact]
    public void OnDemandResourcesAddTheAssetCatalog()
    {
        var build = new BuildRun();
        build.iOS["UseOnDemandResources"] = true;
        build.iOS["InitialInstallTags"] = new JArray("level1", "level2");
        build.Write("Temp/StagingArea/UnityData.xcassets/Contents.json", "{}");
        build.Run();

        Assert.Equal("YES", build.Setting("Unity-iPhone", "ENABLE_ON_DEMAND_RESOURCES"));
        Assert.Equal("level1 level2", build.Setting("Unity-iPhone", "ON_DEMAND_RESOURCES_INITIAL_INSTALL_TAGS"));
        Assert.Contains("-DENABLE_IOS_ON_DEMAND_RESOURCES", build.Setting("UnityFramework", "OTHER_CFLAGS"));
        Assert.Equal("{}", build.Read("UnityData.xcassets/Contents.json"));
        var x = build.Xcode();
        Assert.NotNull(x.BuildFilesGetForSourceFile(x.TargetGuidByName("Unity-iPhone"), x.FindFileGuidByProjectPath("UnityData.xcassets")));
    }
}
