/*
 * Entity for a server with an int key, a name and an IP. It is linked to environments through
 * ServerEnvironment rows, and the constructor starts that set empty.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System.Collections.Generic;
    
    public partial class Server
    {
        public Server()
        {
            this.ServerEnvironments = new HashSet<ServerEnvironment>();
        }
    
        public int Id { get; set; }
        public string Name { get; set; }
        public string IP { get; set; }
    
        public virtual ICollection<ServerEnvironment> ServerEnvironments { get; set; }
    }
}
