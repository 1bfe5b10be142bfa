/*
 * Join row that links an int-keyed Server to a Guid-keyed Environment and records when the link
 * was added.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System;
    
    public partial class ServerEnvironment
    {
        public int Id { get; set; }
        public int ServerId { get; set; }
        public System.Guid EnvironmentId { get; set; }
        public System.DateTime DateAdded { get; set; }
    
        public virtual Server Server { get; set; }
        public virtual Environment Environment { get; set; }
    }
}
