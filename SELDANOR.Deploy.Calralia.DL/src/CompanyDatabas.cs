/*
 * One database of a company application on an SQL Instance, with its name, time added, optional
 * initialization flag and version. The context exposes it as the CompanyDatabases set.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System;
    
    public class CompanyDatabas
    {
        public System.Guid Id { get; set; }
        public System.Guid InstanceId { get; set; }
        public string DatabaseName { get; set; }
        public System.DateTime DateAdded { get; set; }
        public System.Guid CompanyApplicationId { get; set; }
        public Nullable<bool> IsInitialized { get; set; }
        public string Version { get; set; }
    
        public virtual CompanyApplication CompanyApplication { get; set; }
        public virtual Instance Instance { get; set; }
    }
}
