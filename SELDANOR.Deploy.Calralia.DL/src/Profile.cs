/*
 * Settings profile that can inherit from another through MasterProfileId. ProfileSettings holds
 * its own values and Profiles1 the profiles that name it as master. The constructor starts both
 * collections empty, so they can be added to at once.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System;
    using System.Collections.Generic;
    
    public partial class Profile
    {
        public Profile()
        {
            this.Profiles1 = new HashSet<Profile>();
            this.ProfileSettings = new HashSet<ProfileSetting>();
        }
    
        public System.Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsDefault { get; set; }
        public Nullable<System.Guid> MasterProfileId { get; set; }
    
        public virtual ICollection<Profile> Profiles1 { get; set; }
        public virtual Profile MasterProfile { get; set; }
        public virtual ICollection<ProfileSetting> ProfileSettings { get; set; }
    }
}
