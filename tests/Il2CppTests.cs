using System.IO;
using Xunit;

public class Il2CppTests
{
    [Fact]
    public void GameAssemblyTargetRunsIl2Cpp()
    {
        var build = new BuildRun();
        build.iOS["ScriptCallOptimizationFastButNoExceptions"] = true;
        build.Player["Development"] = true;
        build.Il2Cpp["AllowDebugging"] = true;
        build.Il2Cpp["GcIncremental"] = false;
        build.GameAssembly("UnityEngine.Input");
        build.Run();

        var x = build.Xcode();
        Assert.NotNull(x.ShellScriptByName(x.TargetGuidByName("GameAssembly"), null));
        var pbx = build.Read("Unity-iPhone.xcodeproj/project.pbxproj");
        foreach (var option in new[] { "stubs/Il2Cpp/build/deploy/il2cpp", "--additional-defines=IL2CPP_DEBUG=0", "--profiler-output-file=", "--configuration=$IL2CPP_CONFIG", "--platform=iOS", "--architecture=arm64", "--external-lib-il2cpp=", "--baselib-directory=" })
            Assert.Contains(option, pbx);
        Assert.Contains("struct Game;", build.Read("Il2CppOutputProject/Source/il2cppOutput/Game.cpp"));
        Assert.Contains("Game", build.Read("Data/Managed/Metadata/global-metadata.dat"));
        Assert.Contains("il2cpp_no_exceptions = true", build.Read("Libraries/Il2CppOptions.cpp"));
        Assert.True(File.Exists(build.Dst("Data/Managed/mono/4.0/machine.config")));
    }
}
