using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Newtonsoft.Json.Linq;
using UnityEditor.iOS.Xcode;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs one player build in its own temporary Unity project. The JSON configs can be edited between
/// calls to Run.
/// </summary>
class BuildRun
{
    /// <summary>
    /// CallerFilePath fixes this path at compile time. For /r/tests/BuildRun.cs, "../.." resolves
    /// to /r, so this file must stay one folder below the repo root.
    /// </summary>
    public static readonly string Repo = Path.GetFullPath(Path.Combine(SourceFile(), "../.."));
    public readonly string Project = Directory.CreateTempSubdirectory("unityproject").FullName;
    public readonly JObject iOS, Player, Il2Cpp, Editor;
    public string Output = "";

    static string SourceFile([System.Runtime.CompilerServices.CallerFilePath] string path = "") => path;

    static JObject Load(string name) => JObject.Parse(File.ReadAllText($"{Repo}/examples/BuildProgramData/{name}.json"));

    public BuildRun()
    {
        iOS = Load("iOSPlayerBuildConfig");
        Player = Load("PlayerBuildConfig");
        Il2Cpp = Load("Il2CppConfig");
        Editor = Load("ConfigurationData");
        iOS["EditorTrampoline"] = $"{Repo}/stubs/Trampoline";
        Player["PlayerPackage"] = $"{Repo}/src/PlayerPackage";
        Editor["EditorContentsPath"] = $"{Repo}/stubs/EditorContents";
        Editor["Il2CppDir"] = $"{Repo}/stubs/Il2Cpp";
        // The staging area gets a Data folder, and the tests expect "Data" in the Xcode project.
        Write("Temp/StagingArea/Data/data.unity3d", "game data");
    }

    public string In(string relative) => Path.Combine(Project, relative);
    public string Dst(string relative) => In($"Builds/iOS/{relative}");
    public string Read(string relative) => File.ReadAllText(Dst(relative));

    public void Write(string relative, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(In(relative)));
        File.WriteAllText(In(relative), text);
    }

    public string CopyTrampoline(string relative)
    {
        foreach (var f in Directory.GetFiles($"{Repo}/stubs/Trampoline", "*", SearchOption.AllDirectories))
            Write($"{relative}/{Path.GetRelativePath($"{Repo}/stubs/Trampoline", f)}", File.ReadAllText(f));
        return In(relative);
    }

    public void GameAssembly(params string[] typesAndMembers)
    {
        var game = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition("Game", new Version(1, 0)), "Game", ModuleKind.Dll);
        var module = game.MainModule;
        var engine = new AssemblyNameReference("UnityEngine", new Version(0, 0));
        module.AssemblyReferences.Add(engine);
        var type = new TypeDefinition("", "Game", TypeAttributes.Public, module.TypeSystem.Object);
        var method = new MethodDefinition("Start", MethodAttributes.Public | MethodAttributes.Static, module.TypeSystem.Void);
        type.Methods.Add(method);
        module.Types.Add(type);
        var il = method.Body.GetILProcessor();
        foreach (var name in typesAndMembers)
        {
            // Each entry is either "Namespace.Type", emitted as ldtoken, or
            // "Namespace.Type::Method", a call to a static void method. A type name without a dot
            // makes Substring throw.
            var parts = name.Split("::");
            var dot = parts[0].LastIndexOf('.');
            var typeRef = new TypeReference(parts[0].Substring(0, dot), parts[0].Substring(dot + 1), module, engine);
            if (parts.Length == 1)
                il.Emit(Mono.Cecil.Cil.OpCodes.Ldtoken, typeRef);
            else
                il.Emit(Mono.Cecil.Cil.OpCodes.Call, new MethodReference(parts[1], module.TypeSystem.Void, typeRef));
        }
        il.Emit(Mono.Cecil.Cil.OpCodes.Ret);
        Directory.CreateDirectory(In("Temp/StagingArea/Data/Managed"));
        game.Write(In("Temp/StagingArea/Data/Managed/Game.dll"));
    }

    public string Run()
    {
        var data = In("BuildProgramData");
        Directory.CreateDirectory(data);
        // The configs are written fresh on every run, so edits to iOS, Player, Il2Cpp or Editor
        // after construction reach the next build.
        foreach (var (name, obj) in new[] { ("iOSPlayerBuildConfig", iOS), ("PlayerBuildConfig", Player), ("Il2CppConfig", Il2Cpp), ("ConfigurationData", Editor) })
            File.WriteAllText($"{data}/{name}.json", obj.ToString());
        var previousDir = Directory.GetCurrentDirectory();
        var previousOut = Console.Out;
        var output = new StringWriter();
        // The current directory and Console.Out are process-wide, which is why test
        // parallelization is turned off for this assembly. The finally block restores both even
        // when the build throws.
        Directory.SetCurrentDirectory(Project);
        Console.SetOut(output);
        try
        {
            PlayerBuildProgramTypeWrapper.Run(Directory.GetFiles(data));
        }
        finally
        {
            Console.SetOut(previousOut);
            Directory.SetCurrentDirectory(previousDir);
        }
        return Output = output.ToString();
    }

    public PBXProject Xcode()
    {
        var project = new PBXProject();
        project.ReadFromFile(Dst("Unity-iPhone.xcodeproj/project.pbxproj"));
        return project;
    }

    /// <summary>
    /// Reads the project anew on each call. Gives null when no configuration of the target sets the
    /// name.
    /// </summary>
    public string Setting(string target, string name)
    {
        var project = Xcode();
        return project.GetBuildPropertyForAnyConfig(project.TargetGuidByName(target), name);
    }

    public static string Str(PlistElement e) => ((PlistElementString)e).value;
    public static System.Collections.Generic.List<PlistElement> Arr(PlistElement e) => ((PlistElementArray)e).values;

    public PlistElementDict InfoPlist()
    {
        var doc = new PlistDocument();
        doc.ReadFromFile(Dst("Info.plist"));
        return doc.root;
    }
}
