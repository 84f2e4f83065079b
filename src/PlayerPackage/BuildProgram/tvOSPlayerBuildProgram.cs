/*
 * Entry point that builds an iOSPlayerBuildProgram from the arguments, runs it, then disposes it
 * when done.
 */
using NiceIO;
using PlayerBuildProgramLibrary;
using PlayerBuildProgramLibrary.Data;
using Bee.Core;

public static class PlayerBuildProgramTypeWrapper
{
    public static void Run(string[] args)
    {
        using (var buildProgram = new iOSPlayerBuildProgram(args))
        {
            buildProgram.RunBuildProgram();
        }
    }
}
