/*
 * Entity with an int key, a name, credentials and an int authentication type, linked to
 * EnvironmentInstance rows; the constructor starts that set empty.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System.Collections.Generic;
    
    public partial class SQLInstance
    {
        public SQLInstance()
        {
            this.EnvironmentInstances = new HashSet<EnvironmentInstance>();
        }
    
        public int Id { get; set; }
        public string Name { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public int AuthenticationType { get; set; }
    
        public virtual ICollection<EnvironmentInstance> EnvironmentInstances { get; set; }
    }
}
