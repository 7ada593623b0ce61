/*
 * Stages content on disk: one helper builds a temp folder path from the index's major and minor
 * version and moniker and hands it to Helpers.RecreateDirectory before returning it, the other
 * copies a directory's files into a target, overwriting any existing files and descending into
 * subfolders only when asked.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace VsGoToMarket.Services;

static class ContentFileHelpers
{
    public static string PrepareTempDirectory(Index index, string subfolder)
    {
        string tempPath = Path.Combine(Path.GetTempPath(), $"VS GTM {index.Version.Major}.{index.Version.Minor} {index.Moniker}", subfolder);
        Helpers.RecreateDirectory(tempPath);
        return tempPath;
    }

    public static void CopyDirectory(string sourceDir, string destinationDir, bool recursive = false)
    {
        var dir = new DirectoryInfo(sourceDir);

        if (!dir.Exists)
            throw new DirectoryNotFoundException("Source directory not found: " + dir.FullName);

        // Subfolders are listed before the destination is created, so a destination created inside
        // the source is not in this list.
        DirectoryInfo[] dirs = dir.GetDirectories();

        Directory.CreateDirectory(destinationDir);

        foreach (FileInfo file in dir.GetFiles())
        {
            string targetFilePath = Path.Combine(destinationDir, file.Name);
            file.CopyTo(targetFilePath, true);
        }

        if (recursive)
        {
            foreach (DirectoryInfo subDir in dirs)
            {
                string newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                CopyDirectory(subDir.FullName, newDestinationDir, true);
            }
        }
    }
}
