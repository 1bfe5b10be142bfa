using System;
using System.Configuration;
using System.Reflection;
using System.ServiceProcess;

namespace SELDANOR.WindowsServices
{
    /// <summary>
    /// Base of the programs' Windows services; the service logic goes in the OnStart and OnStop
    /// overrides of ServiceBase.
    /// </summary>
    public class Service : ServiceBase
    {
    }

    /// <summary>
    /// Builds the installers that register a service executable (used by its ProjectInstaller).
    /// </summary>
    public static class ServicesManager
    {
        /// <summary>
        /// The appSettings value of the key in the configuration file of the assembly that holds
        /// the type (e.g. "MyService.exe.config"), or null when the file or the key is missing. The
        /// file is read explicitly because installers run inside installutil, whose own
        /// configuration is not the service's.
        /// </summary>
        public static string GetConfigurationValue(string key, Type type)
        {
            System.Configuration.Configuration configuration = ConfigurationManager.OpenExeConfiguration(type.Assembly.Location);
            KeyValueConfigurationElement element = configuration.AppSettings.Settings[key];
            return element != null ? element.Value : null;
        }

        /// <summary>
        /// The installer of the service with this name, started automatically, with the name as
        /// display name and the description of the type's assembly ([AssemblyDescription]), if any.
        /// </summary>
        public static ServiceInstaller GetServiceInstaller(Type type, string serviceName)
        {
            if (string.IsNullOrWhiteSpace(serviceName))
            {
                throw new InvalidOperationException(string.Format("No service name is set (key 'ServiceName' in the appSettings of {0}.config).", type.Assembly.Location));
            }

            ServiceInstaller installer = new ServiceInstaller
            {
                ServiceName = serviceName,
                DisplayName = serviceName,
                StartType = ServiceStartMode.Automatic
            };

            AssemblyDescriptionAttribute description = type.Assembly.GetCustomAttribute<AssemblyDescriptionAttribute>();
            if (description != null && !string.IsNullOrWhiteSpace(description.Description))
            {
                installer.Description = description.Description;
            }

            return installer;
        }

        /// <summary>
        /// The installer of the service process, running under the account (LocalSystem,
        /// LocalService or NetworkService; no user and password are set).
        /// </summary>
        public static ServiceProcessInstaller GetServiceProcessInstaller(ServiceAccount account)
        {
            return new ServiceProcessInstaller
            {
                Account = account,
                Username = null,
                Password = null
            };
        }
    }
}
