/*
 * Data file paths are made absolute before switching into the directory given as the first
 * argument, then handed to the build.
 */
using System.IO;
using System.Linq;

public static class Program
{
    public static void Main(string[] args)
    {
        var dataFiles = args.Skip(1).Select(Path.GetFullPath).ToArray();
        Directory.SetCurrentDirectory(args[0]);
        PlayerBuildProgramTypeWrapper.Run(dataFiles);
    }
}
