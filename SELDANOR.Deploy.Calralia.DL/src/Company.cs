/*
 * Company entity with identity and registration fields, a deleted flag, domain, two-factor
 * settings, cloud flag and platform URL, plus the applications it uses. DatabaseRepository filters
 * on AutomaticUpdate to pick the databases that update automatically.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System;
    using System.Collections.Generic;
    
    public class Company
    {
        /// <summary>
        /// The collection starts empty, so applications can be added to a new company before
        /// saving.
        /// </summary>
        public Company()
        {
            this.CompanyApplications = new HashSet<CompanyApplication>();
        }
    
        public System.Guid Id { get; set; }
        public string Name { get; set; }
        public System.Guid UserId { get; set; }
        public System.DateTime DateCreated { get; set; }
        public string CIF { get; set; }
        public string RC { get; set; }
        public string Address { get; set; }
        public bool IsDeleted { get; set; }
        public Nullable<System.Guid> PictureId { get; set; }
        public System.Guid DomainId { get; set; }
        public string Code { get; set; }
        public bool IsStandard { get; set; }
        public bool HasTwoFactorAuthentication { get; set; }
        public Nullable<System.Guid> TwoFactorAuthenticationType { get; set; }
        public Nullable<int> TwoFactorAuthenticationRequiredNumber { get; set; }
        public bool AutomaticUpdate { get; set; }
        public string PlatformUrl { get; set; }
        public bool IsInCloud { get; set; }
    
        public virtual ICollection<CompanyApplication> CompanyApplications { get; set; }
    }
}
