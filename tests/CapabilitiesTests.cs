using System.IO;
using UnityEditor.iOS.Xcode;
using Xunit;

public class CapabilitiesTests
{
    [Fact]
    public void PushAndGameCenterWriteEntitlements()
    {
        var build = new BuildRun();
        build.GameAssembly("UnityEngine.iOS.RemoteNotification", "Unity.Social.Achievement");
        // Pass 0 builds fresh, and pass 1 appends onto the output of pass 0.
        for (var i = 0; i < 2; i++)
        {
            build.iOS["AppendMode"] = i == 1;
            build.Run();
            var doc = new PlistDocument();
            doc.ReadFromFile(build.Dst("Example.entitlements"));
            Assert.Equal("development", BuildRun.Str(doc.root["aps-environment"]));
            Assert.True(((PlistElementBoolean)doc.root["com.apple.developer.game-center"]).value);
            // The group added at the end of pass 0 must survive the append, and it is absent from
            // a fresh build.
            Assert.Equal(i == 1, doc.root["keychain-access-groups"] != null);
            doc.root.CreateArray("keychain-access-groups").AddString("$(AppIdentifierPrefix)com.example.shared");
            File.WriteAllText(build.Dst("Example.entitlements"), doc.WriteToString());
            Assert.Equal("Example.entitlements", build.Setting("Unity-iPhone", "CODE_SIGN_ENTITLEMENTS"));
            var x = build.Xcode();
            Assert.NotNull(x.BuildFilesGetForSourceFile(x.GetUnityFrameworkTargetGuid(), x.FindFileGuidByProjectPath("Frameworks/GameKit.framework")));
            Assert.Contains(BuildRun.Arr(build.InfoPlist()[GameCenterInfo.Key]), e => BuildRun.Str(e) == GameCenterInfo.Value);
        }
    }
}
