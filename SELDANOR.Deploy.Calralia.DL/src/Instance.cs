/*
 * Entity row tied to a server by ServerId. It holds login credentials, link-server names, flags
 * and a day count, plus its CompanyDatabas rows, which the constructor starts as an empty set.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System;
    using System.Collections.Generic;
    
    public partial class Instance
    {
        public Instance()
        {
            this.CompanyDatabases = new HashSet<CompanyDatabas>();
        }
    
        public System.Guid Id { get; set; }
        public string Name { get; set; }
        public System.Guid ServerId { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public int NoDaysKeepDatabase { get; set; }
        public bool AllowAddDatabases { get; set; }
        /// <summary>
        /// IsLocal is nullable, so readers must handle a missing value separately from false.
        /// </summary>
        public Nullable<bool> IsLocal { get; set; }
        public string MasterLinkServer { get; set; }
        public string LinkServer { get; set; }
        public string ServerName { get; set; }
        public string GatewayIdPowerBI { get; set; }
    
        public virtual ICollection<CompanyDatabas> CompanyDatabases { get; set; }
    }
}
