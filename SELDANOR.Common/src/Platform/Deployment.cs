/*
 * Data types for component deployment. They cover enums for component kinds, install log levels
 * and installation states, and the serialisable Component with WebApplicationComponent, which
 * copies one and adds an application pool. They also hold the outcome of a database update or a
 * script run, and small SQL instance, IIS pool, FTP connection and settings-verification types.
 * DataContract types are serialised under their property names, so renaming a DataMember property
 * changes the wire format.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SELDANOR.Data;

namespace SELDANOR.Platform.Entities.Deployment
{
    /// <summary>
    /// Backed by short, so any value added must fit in Int16.
    /// </summary>
    public enum ComponentTypes : short
    {
        Normal = 0,
        Web = 1,
        WindowsService = 2,
        Database = 3
    }

    /// <summary>
    /// Info and Message are aliases of Information (0), and Warn is an alias of Warning (2). An
    /// alias and its target compare equal, so a switch may use either one but not both as separate
    /// cases.
    /// </summary>
    public enum InstallLogTypes
    {
        Information = 0,
        Info = Information,
        Message = Information,
        Success = 1,
        Warning = 2,
        Warn = Warning,
        Error = 3
    }

    /// <summary>
    /// Installing is an alias of InProgress (1), and NotComplete is 0, the value of an unset field.
    /// </summary>
    public enum InstallationStatus
    {
        NotComplete = 0,
        InProgress = 1,
        Installing = InProgress,
        Success = 2,
        Failed = 3
    }

    /// <summary>
    /// A component as the agent installs it: what the admin database says of it, plus the version,
    /// package and settings of the installation in progress.
    /// </summary>
    [DataContract(Namespace = "http://services.example")]
    public class Component
    {
        [DataMember] public Guid Id { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public ComponentTypes Type { get; set; }
        [DataMember] public string DeployName { get; set; }
        [DataMember] public string DeployRelativePath { get; set; }
        [DataMember] public string DeployRootPath { get; set; }
        [DataMember] public string CurrentVersion { get; set; }
        /// <summary>
        /// Both versions are free text; nothing here compares or parses them.
        /// </summary>
        [DataMember] public string VersionToInstall { get; set; }
        [DataMember] public string PackageName { get; set; }
        [DataMember] public string PackagePath { get; set; }
        [DataMember] public string PackageFilePath { get; set; }
        [DataMember] public ConnectionData DatabaseToRunConnectionData { get; set; }
        /// <summary>
        /// Starts empty for objects built with new. DataContractSerializer runs no initializers
        /// when it creates an object, so a message without Settings leaves it null.
        /// </summary>
        [DataMember] public Dictionary<string, string> Settings { get; set; } = new Dictionary<string, string>();
    }

    [DataContract(Namespace = "http://services.example")]
    public class ComponentVersion
    {
        [DataMember] public string Version { get; set; }
        [DataMember] public string Branch { get; set; }
        [DataMember] public string PackageHash { get; set; }
    }

    /// <summary>
    /// A database of a company that an update runs on.
    /// </summary>
    public class CompanyDatabase
    {
        public Guid CompanyId { get; set; }
        public string Instance { get; set; }
        public string Database { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class UpdateDatabaseResult
    {
        /// <summary>The updaters set Exception on failure only.</summary>
        public bool IsSuccess { get { return Exception == null; } }
        public bool CreatedNewDatabase { get; set; }
        /// <summary>
        /// Null means success: IsSuccess is computed from this value, so setting it is the only way
        /// to mark a failure.
        /// </summary>
        public Exception Exception { get; set; }
    }

    // Types the Deploy Master's contract names; the agent calls none of their members.
    public class InstallResult { }
    public class ClientPackage { }
    public class DatabasesToRun { }
    public class ConfigurationFile { }
    public class ClientComponent { }
    public class DeployPackage { }
    public class ApplicationVersion { }
}

namespace SELDANOR.Platform.Entities.Deployment
{
    /// <summary>
    /// A web component with the application pool it runs in.
    /// </summary>
    public class WebApplicationComponent : Component
    {
        /// <summary>
        /// Copies every property of component. Settings and DatabaseToRunConnectionData are
        /// references, so the new object shares them with the source and a change through one shows
        /// in the other. ApplicationPool is left null, and there is no parameterless constructor.
        /// </summary>
        public WebApplicationComponent(Component component)
        {
            Id = component.Id;
            Name = component.Name;
            Type = component.Type;
            DeployName = component.DeployName;
            DeployRelativePath = component.DeployRelativePath;
            DeployRootPath = component.DeployRootPath;
            CurrentVersion = component.CurrentVersion;
            VersionToInstall = component.VersionToInstall;
            PackageName = component.PackageName;
            PackagePath = component.PackagePath;
            PackageFilePath = component.PackageFilePath;
            DatabaseToRunConnectionData = component.DatabaseToRunConnectionData;
            Settings = component.Settings;
        }

        public SELDANOR.Platform.Entities.IIS.ApplicationPool ApplicationPool { get; set; }
    }

    /// <summary>
    /// The outcome of one script run on one database, a row of the deploy report.
    /// </summary>
    public class ScriptDeployResult
    {
        /// <summary>
        /// Exception is not set here and stays null until assigned.
        /// </summary>
        public ScriptDeployResult(SELDANOR.Platform.Entities.SQL.Instance instance, SELDANOR.Platform.Entities.SQL.Database database)
        {
            Instance = instance;
            Database = database;
        }

        public SELDANOR.Platform.Entities.SQL.Instance Instance { get; set; }
        public SELDANOR.Platform.Entities.SQL.Database Database { get; set; }
        public Exception Exception { get; set; }
    }

    public class ScriptDeployResultSet
    {
        /// <summary>
        /// Not initialised: Results is null until assigned.
        /// </summary>
        public List<ScriptDeployResult> Results { get; set; }
    }
}

namespace SELDANOR.Platform.Entities.SQL
{
    public class Instance
    {
        public string Name { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Null until assigned; each Database carries only its name.
        /// </summary>
        public List<Database> Databases { get; set; }
    }

    public class Database
    {
        public string Name { get; set; }
    }
}

namespace SELDANOR.Platform.Entities.IIS
{
    public class ApplicationPool
    {
        public string Name { get; set; }
        public string RuntimeVersion { get; set; }
    }
}

namespace SELDANOR.Platform.Entities
{
    // Named only by the Deploy Master's contract.
    public class FTPServer { }
}

namespace SELDANOR.Platform.Entities.CopyAction
{
    [DataContract(Namespace = "http://services.example")]
    public class FTPConnectionInfo
    {
        [DataMember] public string Host { get; set; }
        [DataMember] public string Username { get; set; }
        [DataMember] public string Password { get; set; }
        [DataMember] public bool EnableSsl { get; set; }
    }

    /// <summary>
    /// An FTP server and the environment folder on it that packages are uploaded to.
    /// </summary>
    [DataContract(Namespace = "http://services.example")]
    public class ClientFTP
    {
        [DataMember] public FTPConnectionInfo ConnectionInfo { get; set; }
        [DataMember] public string Environment { get; set; }
    }
}

namespace SELDANOR.Platform.Entities.SettingsVerification
{
    public enum ProfileSettingType
    {
        Text = 0,
        PhysicalPath = 1,
        Service = 2
    }

    [DataContract(Namespace = "http://services.example")]
    public class VerificationMessage
    {
        [DataMember] public string Message { get; set; }
        /// <summary>
        /// Uses the logger's LogEntryTypes, so a message is Information, Warning or Error.
        /// </summary>
        [DataMember] public SELDANOR.Logger.LogEntryTypes Type { get; set; }
    }
}
