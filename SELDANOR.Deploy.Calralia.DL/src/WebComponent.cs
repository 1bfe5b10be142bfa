/*
 * Web settings for one Component: the application pool name and the managed runtime version.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System;
    
    public partial class WebComponent
    {
        public System.Guid Id { get; set; }
        public System.Guid ComponentId { get; set; }
        public string ApplicationPoolName { get; set; }
        public string ManagedRuntimeVersion { get; set; }
    
        public virtual Component Component { get; set; }
    }
}
