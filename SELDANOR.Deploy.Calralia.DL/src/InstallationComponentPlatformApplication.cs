/*
 * Links an installation component to a platform application id; only the installation component
 * side has a navigation property.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System;
    
    public class InstallationComponentPlatformApplication
    {
        public System.Guid Id { get; set; }
        public System.Guid InstallationComponentId { get; set; }
        public System.Guid PlatformApplicationId { get; set; }
    
        public virtual InstallationComponent InstallationComponent { get; set; }
    }
}
