/*
 * Entity for an installed application: its Guid ids, an optional Installation link, four
 * byte-array key fields and its components, attached through InstalledApplicationComponent rows.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System;
    using System.Collections.Generic;
    
    public partial class InstalledApplication
    {
        /// <summary>
        /// The empty HashSet lets components be added before any are loaded.
        /// </summary>
        public InstalledApplication()
        {
            this.InstalledApplicationComponents = new HashSet<InstalledApplicationComponent>();
        }
    
        public System.Guid Id { get; set; }
        public System.Guid ApplicationId { get; set; }
        public string Name { get; set; }
        public Nullable<System.Guid> InstallationId { get; set; }
        public byte[] MasterKey { get; set; }
        public byte[] PublicKey { get; set; }
        public byte[] PrivateKey { get; set; }
        public byte[] SourcePublicKey { get; set; }
    
        public virtual Installation Installation { get; set; }
        public virtual ICollection<InstalledApplicationComponent> InstalledApplicationComponents { get; set; }
    }
}
