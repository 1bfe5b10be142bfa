/*
 * Item tracked under one installation component, with a numeric Status, an Identifier string, a
 * date and a version.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System;
    
    public class InstallationComponentItem
    {
        public System.Guid Id { get; set; }
        public System.Guid InstallationComponentId { get; set; }
        public int Status { get; set; }
        public string Identifier { get; set; }
        public System.DateTime Date { get; set; }
        public string Version { get; set; }
    
        public virtual InstallationComponent InstallationComponent { get; set; }
    }
}
