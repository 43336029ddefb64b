/*
 * Judges a handle the gateway opened against the path asked for, and returns the first reason to
 * refuse it, or null when the handle may be used.
 */
using System;
namespace Lanromex;
public sealed record OpenedHandle(bool IsDiskFile, bool IsLink, bool IsFolder, string FinalPath)
{
    public static string? Refusal(OpenedHandle opened, string asked, bool? folder)
    {
        if (!opened.IsDiskFile)
        {
            return "It is not a file on a disk.";
        }
        if (opened.IsLink)
        {
            return "It is a link, and the gateway follows none.";
        }
        // A null folder skips the kind check; true demands a folder and false demands a file.
        if (folder is { } asFolder && opened.IsFolder != asFolder)
        {
            return asFolder ? "It is a file, not a folder." : "It is a folder, not a file.";
        }
        return ShareMounts.IsSameFile(asked, opened.FinalPath)
            ? null
            : "Windows opened another path than the one asked for: a short name, or a junction or link on the way.";
    }
}
