/*
 * Unpacks deployment zip packages into a folder for each component and version under the
 * configured installation path. ExtractPackage and ExtractConfigurationForComponent both wipe the
 * component's folder and rebuild InstallationPath/componentId/version. ExtractPackage then unpacks
 * every entry through ExtractArchive, while ExtractConfigurationForComponent unpacks only the
 * named configuration entries through ExtractConfiguration. Every target path passes through
 * GetPathWithin, which rejects entries that would resolve outside the destination folder. The
 * single instance is created on first access to Instance.
 */
namespace SELDANOR.Deploy.Calralia
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;

    using SELDANOR.Deploy.Calralia.DL;
    using SELDANOR.Platform.Entities.Deployment;
    using SELDANOR.Logger;

    public class Archiver
    {
        private static Archiver instance;

        public static Archiver Instance
        {
            get
            {
                // Created on the first read and reused by all later callers.
                return instance ?? (instance = new Archiver());
            }
        }

        private Archiver()
        {
        }

        /// <summary>
        /// Returns the version folder, e.g. InstallationPath\&lt;componentId&gt;\2.1 for a version
        /// that prints as 2.1, after unpacking the whole package into it.
        /// </summary>
        public string ExtractPackage(Guid componentId, ComponentVersion version, string packageFilePath)
        {
            string destinationPath = Path.Combine(Configuration.InstallationPath, componentId.ToString());
            if (Directory.Exists(destinationPath))
            {
                // Deleting recursively removes every version already unpacked for this component,
                // not only the one being installed.
                Directory.Delete(destinationPath, true);
            }
            
            Directory.CreateDirectory(destinationPath);
            destinationPath = Path.Combine(destinationPath, version.Version.ToString());
            if (!Directory.Exists(destinationPath))
            {
                Directory.CreateDirectory(destinationPath);
            }

            this.ExtractArchive(packageFilePath, destinationPath);
            return destinationPath;
        }

        /// <summary>
        /// Extracts configuration files for a specific component.
        /// </summary>
        /// <param name="componentId">The component's identifier.</param>
        /// <param name="version">The component's version.</param>
        /// <param name="packageFilePath">The package file path.</param>
        /// <param name="configurationFiles">List of configuration files.</param>
        /// <returns>The destinationPath of the extracted configuration files.</returns>
        public string ExtractConfigurationForComponent(Guid componentId, ComponentVersion version, string packageFilePath, List<InstallationComponentConfigurationFile> configurationFiles)
        {
            string destinationPath = Path.Combine(Configuration.InstallationPath, componentId.ToString());
            if (Directory.Exists(destinationPath))
            {
                Directory.Delete(destinationPath, true);
            }

            Directory.CreateDirectory(destinationPath);
            destinationPath = Path.Combine(destinationPath, version.Version.ToString());
            if (!Directory.Exists(destinationPath))
            {
                Directory.CreateDirectory(destinationPath);
            }

            // Each file is found by its Name, combined with its RelativePath when one is given,
            // e.g. RelativePath Config and Name app.config give Config joined with app.config.
            foreach (InstallationComponentConfigurationFile configurationFile in configurationFiles)
            {
                string relativePath = configurationFile.Name;
                if (!string.IsNullOrEmpty(configurationFile.RelativePath))
                {
                    relativePath = Path.Combine(configurationFile.RelativePath, relativePath);
                }

                this.ExtractConfiguration(packageFilePath, destinationPath, relativePath);
            }

            return destinationPath;
        }

        /// <summary>
        /// Extracts a given entry from a zip archive.
        /// </summary>
        /// <param name="archiveFilePath">The archive file path.</param>
        /// <param name="destinationPath">The destination path.</param>
        /// <param name="relativePath">The relative path of the extracted entry</param>
        private void ExtractConfiguration(string archiveFilePath, string destinationPath, string relativePath)
        {
            // The archive is reopened and every entry walked once per requested file, and the
            // folder of each entry is created even when that entry is not the one written.
            using (ZipArchive archive = ZipFile.OpenRead(archiveFilePath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string entryDirectory = Path.GetDirectoryName(entry.FullName);
                    string destinationDirectory = GetPathWithin(destinationPath, Path.Combine(destinationPath, entryDirectory));
                    if (!Directory.Exists(destinationDirectory))
                    {
                        Directory.CreateDirectory(destinationDirectory);
                    }

                    string filePath = GetPathWithin(destinationPath, Path.Combine(destinationDirectory, entry.Name));
                    // Only a non-empty entry whose full name equals relativePath, ignoring case,
                    // is written, overwriting any existing file.
                    if (entry.Length > 0 && string.Compare(entry.FullName, relativePath, true) == 0)
                    {
                        entry.ExtractToFile(filePath, true);
                    }
                }
            }
        }

        /// <summary>
        /// Extracts a zip archive to a given path.
        /// </summary>
        /// <param name="archiveFilePath">The archive file path.</param>
        /// <param name="destinationPath">The destination path.</param>
        public void ExtractArchive(string archiveFilePath, string destinationPath)
        {
            using (ZipArchive archive = ZipFile.OpenRead(archiveFilePath))
            {
                int count = 0;
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string entryDirectory = Path.GetDirectoryName(entry.FullName);
                    string destinationDirectory = GetPathWithin(destinationPath, Path.Combine(destinationPath, entryDirectory));
                    if (!Directory.Exists(destinationDirectory))
                    {
                        Directory.CreateDirectory(destinationDirectory);
                    }

                    string filePath = GetPathWithin(destinationPath, Path.Combine(destinationDirectory, entry.Name));
                    // Zero-length entries, such as folder entries, are not written, so only their
                    // folder exists after the step above.
                    if (entry.Length > 0)
                    {
                        entry.ExtractToFile(filePath, true);
                    }

                    count++;
                    // Percent of entries processed, truncated for display: the 3rd of 8 entries
                    // gives 37.5, shown as 37%, and the carriage return overwrites the same
                    // console line.
                    double progress = ((double)count * 100) / archive.Entries.Count;
                    Console.Write("\rExtracting package: {0}%", (int)progress);
                }
            }
        }

        /// <summary>
        /// Resolves path to a full path and returns it only if it is basePath itself or lies
        /// beneath it, comparing without regard to case; otherwise it throws InvalidDataException.
        /// </summary>
        private static string GetPathWithin(string basePath, string path)
        {
            string fullBasePath = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fullPath = Path.GetFullPath(path);
            // Appending the separator keeps a sibling folder like C:\inst\v10 from matching base
            // C:\inst\v1, and an entry such as ../../x.dll resolves above the base and fails both
            // tests.
            if (!string.Equals(fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), fullBasePath, StringComparison.OrdinalIgnoreCase)
                && !fullPath.StartsWith(fullBasePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(string.Format("Archive entry path {0} is outside of {1}.", path, basePath));
            }

            return fullPath;
        }
    }
}
