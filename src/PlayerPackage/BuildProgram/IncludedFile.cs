/*
 * Describes one file for a player build: where it comes from, where it goes, how it is linked, and
 * whether it is added to the project or embedded binaries, with ToString giving a one-line
 * summary.
 */
using System;
using NiceIO;

class IncludedFile
{
    public string targetGuid;
    public NPath sourcePath;
    public NPath destinationPath;
    public NPath projectPath;
    public string compileFlags;
    public bool shouldAddToProject;
    public bool shouldAddToEmbeddedBinaries;
    public bool isPlugin;
    public SymlinkType symlinkType;

    /// <summary>
    /// Defaults add the file to the project, leave it out of embedded binaries and link it as a
    /// symlink; isPlugin stays false.
    /// </summary>
    public IncludedFile()
    {
        sourcePath = null;
        destinationPath = null;
        projectPath = null;
        compileFlags = null;
        shouldAddToProject = true;
        shouldAddToEmbeddedBinaries = false;
        symlinkType = SymlinkType.Symlink;
    }

    public override string ToString()
    {
        string str = "(" + symlinkType.ToString() + ") ";
        // With no source only the destination is shown, e.g. "(Symlink) out/a" versus "(Symlink)
        // in/a -> out/a".
        if (sourcePath == null)
            str += String.Format("{0}", destinationPath);
        else
            str += String.Format("{0} -> {1}", sourcePath, destinationPath);
        return str;
    }
}
