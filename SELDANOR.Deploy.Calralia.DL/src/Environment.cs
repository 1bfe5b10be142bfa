/*
 * Environment entity under one Stage. It names a main database and a log database, carries
 * NeedsSync and IsSSSEnabled flags, and lists its SQL instances and server links.
 * EnvironmentsRepository resolves its StageId.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System;
    using System.Collections.Generic;
    
    public class Environment
    {
        public Environment()
        {
            this.EnvironmentInstances = new HashSet<EnvironmentInstance>();
            this.ServerEnvironments = new HashSet<ServerEnvironment>();
        }
    
        public System.Guid Id { get; set; }
        public string Name { get; set; }
        public System.Guid StageId { get; set; }
        public string Database { get; set; }
        public string LogDatabase { get; set; }
        /// <summary>
        /// Being nullable, NeedsSync can be unset, which is distinct from false.
        /// </summary>
        public Nullable<bool> NeedsSync { get; set; }
        public bool IsSSSEnabled { get; set; }
    
        public virtual ICollection<EnvironmentInstance> EnvironmentInstances { get; set; }
        public virtual Stage Stage { get; set; }
        public virtual ICollection<ServerEnvironment> ServerEnvironments { get; set; }
    }
}
