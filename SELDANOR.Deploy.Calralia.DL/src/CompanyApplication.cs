/*
 * Link between a Company and an application id, owning that pair's databases; DatabaseRepository
 * reaches CompanyId and ApplicationId through this link.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System;
    using System.Collections.Generic;
    
    public class CompanyApplication
    {
        public CompanyApplication()
        {
            this.CompanyDatabases = new HashSet<CompanyDatabas>();
        }
    
        public System.Guid Id { get; set; }
        public System.Guid CompanyId { get; set; }
        public System.Guid ApplicationId { get; set; }
    
        public virtual Company Company { get; set; }
        public virtual ICollection<CompanyDatabas> CompanyDatabases { get; set; }
    }
}
