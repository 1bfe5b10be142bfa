/*
 * Entity with a name, an int Order and a Branch string, grouping Environment rows; the constructor
 * starts that set empty so it can be filled at once.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System;
    using System.Collections.Generic;
    
    public partial class Stage
    {
        public Stage()
        {
            this.Environments = new HashSet<Environment>();
        }
    
        public System.Guid Id { get; set; }
        public string Name { get; set; }
        public int Order { get; set; }
        public string Branch { get; set; }
    
        public virtual ICollection<Environment> Environments { get; set; }
    }
}
