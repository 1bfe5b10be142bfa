/*
 * Setting of one installation component keyed by Code, which ComponentsRepository.GetSettings uses
 * to override component defaults of the same name.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System;
    
    public class InstallationComponentSetting
    {
        public System.Guid Id { get; set; }
        public System.Guid InstallationComponentId { get; set; }
        public string Code { get; set; }
        public string Value { get; set; }
    
        public virtual InstallationComponent InstallationComponent { get; set; }
    }
}
