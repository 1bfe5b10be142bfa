/*
 * Links an Environment to an SQLInstance, whose key is an int rather than a Guid; IsPrimary is a
 * flag kept on each link.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System;
    
    public class EnvironmentInstance
    {
        public System.Guid Id { get; set; }
        public System.Guid EnvironmentId { get; set; }
        public int SQLInstanceId { get; set; }
        public bool IsPrimary { get; set; }
    
        public virtual Environment Environment { get; set; }
        public virtual SQLInstance SQLInstance { get; set; }
    }
}
