using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

public class CrashReportingTests
{
    [Fact]
    public void CrashReportingAddsSymbolUpload()
    {
        var build = new BuildRun();
        build.Player["Services"] = new JObject { ["EnableCrashReporting"] = true };
        build.iOS["CrashReporting"] = new JObject { ["SignedUrlSourceUrl"] = "https://url", ["UploadToken"] = "token", ["ProjectId"] = "id" };
        build.iOS["CrashOnUnhandledException"] = true;
        build.iOS["LogObjCUncaughtExceptions"] = true;
        build.iOS["EnableCrashReportAPI"] = true;
        build.Run();

        var x = build.Xcode();
        Assert.NotNull(x.ShellScriptByName(x.TargetGuidByName("Unity-iPhone"), "Unity Process symbols for Unity-iPhone"));
        Assert.NotNull(x.ShellScriptByName(x.TargetGuidByName("UnityFramework"), "Unity Process symbols for UnityFramework"));
        Assert.Equal("token", build.Setting("UnityFramework", "USYM_UPLOAD_AUTH_TOKEN"));
        Assert.Equal("https://url", build.Setting("Unity-iPhone", "USYM_UPLOAD_URL_SOURCE"));
        Assert.Equal("id", build.Setting("Unity-iPhone", "UNITY_CLOUD_PROJECT_ID"));
        Assert.Equal("dwarf-with-dsym", build.Setting("UnityFramework", "DEBUG_INFORMATION_FORMAT"));
        foreach (var tool in new[] { "usymtool", "usymtoolarm64", "lzma" })
            Assert.True(File.Exists(build.Dst(tool)));
        Assert.DoesNotContain(" 0", build.Read("Classes/CrashReporter.h"));
    }
}
