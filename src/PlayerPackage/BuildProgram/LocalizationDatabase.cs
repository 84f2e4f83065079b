/*
 * Passes strings through unchanged: marking and lookup both return the given value as is.
 */
using Bee.Core;
using PlayerBuildProgramLibrary.Data;
using System.Runtime.CompilerServices;

internal class LocalizationDatabase
{
    public static string MarkForTranslation(string value) => value;
    public static string GetLocalizedString(string value) => value;
}
