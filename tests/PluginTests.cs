using System.IO;
using Xunit;

public class PluginTests
{
    [Theory, InlineData(true), InlineData(false)]
    public void PluginsAreCopiedOrLinked(bool copy)
    {
        var b = new BuildRun();
        var files = new[] { "Native.mm", "libFoo.a", "Foo.framework", "Bar.dll", "Native.mm.meta" };
        foreach (var f in files)
            b.Write($"Assets/Plugins/iOS/{f}{(f == "Foo.framework" ? "/Foo" : "")}", f);
        b.Write("Assets/Plugins/iOS/Splash.png", "");
        b.Player["Plugins"] = Newtonsoft.Json.Linq.JArray.FromObject(System.Array.ConvertAll(files, f => new { AssetPath = "Assets/Plugins/iOS/" + f, CompileFlags = "-fno-objc-arc", AddToEmbeddedBinaries = true }));
        b.iOS["SymlinkSources"] = true;
        b.iOS["CopyPluginsCodeInsteadOfSymlink"] = copy;
        b.Run();

        foreach (var f in new[] { "Native.mm", "libFoo.a" })
            Assert.Equal(copy, new FileInfo(b.Dst("Libraries/Plugins/iOS/" + f)).LinkTarget == null);
        Assert.Equal("Native.mm", b.Read("Libraries/Plugins/iOS/Native.mm"));
        Assert.True(File.Exists(b.Dst("Frameworks/Plugins/iOS/Foo.framework/Foo")));
        Assert.True(File.Exists(b.Dst("Libraries/Splash.png")));
        Assert.False(File.Exists(b.Dst("Libraries/Plugins/iOS/Bar.dll")) || File.Exists(b.Dst("Libraries/Plugins/iOS/Native.mm.meta")));
        var x = b.Xcode();
        string Ref(string p) => x.FindFileGuidByProjectPath(p);
        Assert.NotNull(x.BuildFilesGetForSourceFile(x.GetUnityFrameworkTargetGuid(), Ref("Libraries/Plugins/iOS/Native.mm")));
        Assert.NotNull(x.BuildFilesGetForSourceFile(x.GetUnityFrameworkTargetGuid(), Ref("Libraries/Plugins/iOS/libFoo.a")));
        Assert.NotNull(x.BuildFilesGetForSourceFile(x.GetUnityMainTargetGuid(), Ref("Frameworks/Plugins/iOS/Foo.framework")));
        Assert.Contains("COMPILER_FLAGS = \"-fno-objc-arc\"", b.Read("Unity-iPhone.xcodeproj/project.pbxproj"));
    }
}
