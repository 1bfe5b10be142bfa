using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.SqlServer.Dac;
using SELDANOR.Data;
using SELDANOR.Deploy;
using SELDANOR.Logger;

namespace SELDANOR.DacPac
{
    /// <summary>
    /// The sqlpackage actions the publisher performs.
    /// </summary>
    public enum SqlPackageActions
    {
        /// <summary>
        /// Upgrades (or creates) the target database so that it matches the package.
        /// </summary>
        Publish
    }

    /// <summary>
    /// Publishes dacpac packages to the database of the connection data, through DacFx.
    /// </summary>
    public class Publisher
    {
        private readonly ConnectionData connectionData;

        public Publisher(ConnectionData connectionData)
        {
            if (connectionData == null)
                throw new ArgumentNullException("connectionData");
            this.connectionData = connectionData;
            Options = new DacDeployOptions();
        }

        /// <summary>
        /// The deployment options; Deploy sets some of them from its arguments.
        /// </summary>
        public DacDeployOptions Options { get; set; }

        /// <summary>
        /// The messages DacFx gives while deploying (the sender is the publisher).
        /// </summary>
        public event EventHandler<DacMessageEventArgs> Message;

        /// <summary>
        /// Reads the name and version of the dacpac file.
        /// </summary>
        /// <returns>the package, with an empty Id (not registered)</returns>
        public static Package GetPackage(string packageFilePath)
        {
            if (string.IsNullOrWhiteSpace(packageFilePath))
                throw new ArgumentNullException("packageFilePath");
            if (!File.Exists(packageFilePath))
                throw new FileNotFoundException("The database package does not exist.", packageFilePath);

            using (DacPackage dacPackage = DacPackage.Load(packageFilePath))
            {
                return new Package
                {
                    Name = string.IsNullOrWhiteSpace(dacPackage.Name) ? Path.GetFileNameWithoutExtension(packageFilePath) : dacPackage.Name,
                    Version = dacPackage.Version ?? new Version(1, 0, 0, 0),
                    FilePath = Path.GetFullPath(packageFilePath)
                };
            }
        }

        /// <summary>
        /// Performs the action with the package on the database of the connection data.
        /// </summary>
        /// <param name="blockOnPossibleDataLoss">stop when a change would lose data (otherwise such
        /// changes are made)</param>
        /// <param name="properties">deployment options by name, as sqlpackage's /p: takes them
        /// ("ExcludeObjectType" = "User", "DropObjectsNotInSource" = "True"); may be null</param>
        /// <param name="variables">values of the package's SQLCMD variables; may be null</param>
        /// <param name="backupDatabaseBeforeChanges">back the database up before changing it</param>
        public void Deploy(Package package, SqlPackageActions action, bool blockOnPossibleDataLoss, IDictionary<string, string> properties,
            IDictionary<string, string> variables, bool backupDatabaseBeforeChanges)
        {
            if (package == null)
                throw new ArgumentNullException("package");
            if (string.IsNullOrWhiteSpace(connectionData.Database))
                throw new InvalidOperationException("The connection data names no database.");

            DacDeployOptions options = Options ?? (Options = new DacDeployOptions());
            options.BlockOnPossibleDataLoss = blockOnPossibleDataLoss;
            options.BackupDatabaseBeforeChanges = backupDatabaseBeforeChanges;
            if (properties != null)
            {
                foreach (var property in properties)
                    SetOption(options, property.Key, property.Value);
            }
            if (variables != null)
            {
                foreach (var variable in variables)
                    options.SqlCommandVariableValues[variable.Key] = variable.Value;
            }

            var services = new DacServices(connectionData.GenerateConnectionString(false));
            services.Message += OnMessage;

            using (DacPackage dacPackage = DacPackage.Load(package.FilePath))
            {
                switch (action)
                {
                    case SqlPackageActions.Publish:
                        Log.Info("Publishing {0} {1} to {2} on {3}...", package.Name, package.Version, connectionData.Database, connectionData.Instance);
                        services.Deploy(dacPackage, connectionData.Database, true, options);
                        break;
                    default:
                        throw new NotSupportedException("The action " + action + " is not supported.");
                }
            }
        }

        private void OnMessage(object sender, DacMessageEventArgs e)
        {
            var handler = Message;
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// Sets a deployment option by its name, as sqlpackage's /p: takes it; ExcludeObjectType
        /// adds one object type (e.g. User) to ExcludeObjectTypes.
        /// </summary>
        private static void SetOption(DacDeployOptions options, string name, string value)
        {
            if (name == "ExcludeObjectType")
            {
                ObjectType objectType;
                if (!Enum.TryParse(value, true, out objectType) && !Enum.TryParse(value + "s", true, out objectType))
                    throw new ArgumentException("There is no object type named " + value + ".", "properties");
                options.ExcludeObjectTypes = (options.ExcludeObjectTypes ?? new ObjectType[0]).Union(new[] { objectType }).ToArray();
                return;
            }

            PropertyInfo property = typeof(DacDeployOptions).GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null || !property.CanWrite)
                throw new ArgumentException("There is no deployment option named " + name + ".", "properties");
            property.SetValue(options, property.PropertyType.IsEnum ? Enum.Parse(property.PropertyType, value, true)
                : Convert.ChangeType(value, property.PropertyType, System.Globalization.CultureInfo.InvariantCulture), null);
        }
    }
}

namespace SELDANOR.Deploy
{
    /// <summary>
    /// A dacpac file, as SELDANOR.DacPac.Publisher reads it. (Declared here, in a namespace
    /// that encloses the agent's, so that the agent's code, which also imports the DacPac data
    /// layer and its Package entity, finds this one without ambiguity.)
    /// </summary>
    public class Package
    {
        /// <summary>
        /// The id the package is registered with; empty until the caller registers it.
        /// </summary>
        public Guid Id { get; set; }

        public string Name { get; set; }

        public Version Version { get; set; }

        /// <summary>
        /// The full path of the dacpac file.
        /// </summary>
        public string FilePath { get; set; }
    }
}
