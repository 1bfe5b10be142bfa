/*
 * One named setting of a profile, with flags for requirement, visibility and verification, an
 * optional type and a validation expression.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System;
    
    public partial class ProfileSetting
    {
        public System.Guid Id { get; set; }
        public System.Guid ProfileId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Value may hold [Name] placeholders, which SettingsRepository replaces with settings from
        /// the same profile or its masters.
        /// </summary>
        public string Value { get; set; }
        public bool IsClientSpecific { get; set; }
        public string Description { get; set; }
        public bool IsRequired { get; set; }
        public bool IsPublic { get; set; }
        public Nullable<int> Type { get; set; }
        public string ValidationExpression { get; set; }
        public Nullable<bool> NeedsVerification { get; set; }
    
        public virtual Profile Profile { get; set; }
    }
}
