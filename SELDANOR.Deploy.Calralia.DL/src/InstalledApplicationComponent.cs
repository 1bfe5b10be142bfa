/*
 * Join row that links an installed application to a component, with both foreign keys and their
 * navigation properties.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System;
    
    public partial class InstalledApplicationComponent
    {
        public System.Guid Id { get; set; }
        public System.Guid InstalledApplicationId { get; set; }
        public System.Guid ComponentId { get; set; }
    
        public virtual Component Component { get; set; }
        public virtual InstalledApplication InstalledApplication { get; set; }
    }
}
