/*
 * Entity for an installation run. It has optional start and end times, optional application and
 * application version ids, time added, version name, numeric status, user name, verification flag,
 * and stage and branch as strings. It also holds its logs, installed applications and
 * per-component entries.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System;
    using System.Collections.Generic;
    
    public class Installation
    {
        /// <summary>
        /// The collections start empty, so logs and components can be attached to a new
        /// installation before saving.
        /// </summary>
        public Installation()
        {
            this.InstallationLogs = new HashSet<InstallationLog>();
            this.InstalledApplications = new HashSet<InstalledApplication>();
            this.InstallationComponents = new HashSet<InstallationComponent>();
        }
    
        public System.Guid Id { get; set; }
        public Nullable<System.DateTime> StartDate { get; set; }
        public Nullable<System.DateTime> EndDate { get; set; }
        public Nullable<System.Guid> ApplicationId { get; set; }
        public Nullable<int> ApplicationVersionId { get; set; }
        public System.DateTime DateAdded { get; set; }
        public string VersionName { get; set; }
        public int Status { get; set; }
        public string UserName { get; set; }
        public bool IsVerified { get; set; }
        /// <summary>
        /// Stage here is a plain string column, not a link to the Stage entity.
        /// </summary>
        public string Stage { get; set; }
        public string Branch { get; set; }
    
        public virtual ICollection<InstallationLog> InstallationLogs { get; set; }
        public virtual ICollection<InstalledApplication> InstalledApplications { get; set; }
        public virtual ICollection<InstallationComponent> InstallationComponents { get; set; }
    }
}
