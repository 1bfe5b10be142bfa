/*
 * Configuration file, given by name and relative path, that belongs to one installation component.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System;
    
    public class InstallationComponentConfigurationFile
    {
        public System.Guid Id { get; set; }
        public System.Guid InstallationComponentId { get; set; }
        public string Name { get; set; }
        public string RelativePath { get; set; }
    
        public virtual InstallationComponent InstallationComponent { get; set; }
    }
}
