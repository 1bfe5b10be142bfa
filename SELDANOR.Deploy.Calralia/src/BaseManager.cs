/*
 * Base for managers that use one database connection and copy deployment files on disk. The admin
 * connection string is worked out from the ConnectionData given to the constructor on first read
 * and then reused, so derived classes can build repositories from it. CopyComponentFiles mirrors a
 * whole folder tree into a destination, while CopyConfigurationFiles copies only a listed set of
 * files into one flat destination folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SELDANOR.Common;
using SELDANOR.Data;
using SELDANOR.Deploy.Calralia.DL;
using SELDANOR.Deploy.Calralia.DacPac.DL;
using SELDANOR.DacPac;
using SELDANOR.Logger;

namespace SELDANOR.Deploy.Calralia
{
  public abstract class BaseManager
  {
    private string connectionString = null;
    public ConnectionData ConnectionData { get; private set; }
    public string ConnectionString
    {
      get
      {
        if (!string.IsNullOrWhiteSpace(connectionString))
          return connectionString;

        // Only a non-blank result is cached. A blank one leaves the field empty, so the next read
        // asks DatabasesManager again.
        return connectionString = DatabasesManager.GetAdminConnectionString(ConnectionData);
      }
    }

    public BaseManager(ConnectionData connectionData)
    {
      ConnectionData = connectionData;
    }

    public void CopyComponentFiles(string componentFolder, string destinationFolder)
    {
      if (string.IsNullOrWhiteSpace(componentFolder) || string.IsNullOrWhiteSpace(destinationFolder))
        throw new HandledException("Component or destination folder is empty!");
      if (!Directory.Exists(componentFolder))
        throw new HandledException("Component folder does not exists!");

      // Creates any missing parent folders and does nothing if the folder already exists, so
      // deploying over an existing folder works.
      Directory.CreateDirectory(destinationFolder);

      var files = Directory.EnumerateFiles(componentFolder, "*.*", System.IO.SearchOption.TopDirectoryOnly);
      if (files.Any())
      {
        foreach (var filePath in files)
        {
          var fileName = Path.GetFileName(filePath);
          // Overwrite is true, so an existing file of the same name is replaced.
          File.Copy(filePath, Path.Combine(destinationFolder, fileName), true);
        }
      }

      var directories = Directory.EnumerateDirectories(componentFolder);
      if (directories.Any())
      {
        foreach (var directoryPath in directories)
        {
          var directoryName = new DirectoryInfo(directoryPath).Name;
          // Recurses once per subfolder, so the same checks and top-level copy run at every depth.
          this.CopyComponentFiles(directoryPath, Path.Combine(destinationFolder, directoryName));
        }
      }
    }

    public void CopyConfigurationFiles(string componentFolder, string destinationFolder, List<InstallationComponentConfigurationFile> configurationFiles)
    {
      if (string.IsNullOrWhiteSpace(componentFolder) || string.IsNullOrWhiteSpace(destinationFolder) || configurationFiles == null)
        throw new HandledException("Component or destination folder is empty!");

      if (!Directory.Exists(componentFolder))
        throw new HandledException("Component folder does not exists!");

      foreach (var configFile in configurationFiles)
      {
        var sourcePath = componentFolder;
        if (!string.IsNullOrWhiteSpace(configFile.RelativePath))
          sourcePath = Path.Combine(sourcePath, configFile.RelativePath);
        // Example: RelativePath "cfg" and Name "app.config" read componentFolder\cfg\app.config,
        // while a blank RelativePath reads componentFolder\app.config.
        sourcePath = Path.Combine(sourcePath, configFile.Name);

        // The relative path is dropped on the destination side. Every listed file lands directly
        // in destinationFolder, and two entries with the same Name overwrite each other in list
        // order.
        var destinationPath = Path.Combine(destinationFolder, configFile.Name);

        File.Copy(sourcePath, destinationPath, true);
      }
    }
  }
}
