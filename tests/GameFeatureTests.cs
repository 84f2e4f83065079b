using System;
using Mono.Cecil;
using Xunit;

public class GameFeatureTests
{
    [Fact]
    public void FeaturesComeFromWhatTheGameReferences()
    {
        var build = new BuildRun();
        build.iOS["CameraUsageDescription"] = "";
        build.GameAssembly("UnityEngine.Input", "UnityEngine.Gyroscope", "UnityEngine.Touch::get_azimuthAngle", "UnityEngine.WebCamTexture", "UnityEngine.iOS.Device::RequestStoreReview");
        var engine = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition("UnityEngine", new Version()), "UnityEngine", ModuleKind.Dll);
        engine.MainModule.Types.Add(new TypeDefinition("UnityEngine", "Microphone", 0));
        engine.Write(build.In("Temp/StagingArea/Data/Managed/UnityEngine.dll"));
        var output = build.Run();

        Assert.Contains("warning: WebCamTexture class is used but Camera Usage Description is empty", output);
        Assert.DoesNotContain("Microphone", output);
        var pbx = build.Read("Unity-iPhone.xcodeproj/project.pbxproj");
        Assert.Contains("GameController.framework", pbx);
        Assert.Contains("StoreKit.framework", pbx);
        Assert.DoesNotContain("GameKit", pbx);
        var defines = build.Read("Classes/Preprocessor.h");
        Assert.Contains("UNITY_USES_WEBCAM 1", defines);
        Assert.Contains("UNITY_USES_MICROPHONE 0", defines);
        var features = build.Read("Libraries/RegisterFeatures.cpp");
        Assert.Contains("UnityEnableGyroscope(true)", features);
        Assert.Contains("UnityEnableStylusTouch(true)", features);
    }
}
