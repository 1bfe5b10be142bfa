/*
 * Holds a connection string and builds a DeployEntities context from it on first access to
 * DataContext, which subclasses use for their queries.
 */
using SELDANOR.Data;

namespace SELDANOR.Deploy.Calralia.DacPac.DL
{
    public class BasicRepository : RepositoryBase<DeployEntities>
    {
        public DeployEntities dataContext;
        public DeployEntities DataContext
        {
            get
            {
                // The context is reused while the field stays set, so calls on one repository
                // share it.
                if (dataContext != null)
                    return dataContext;

                return dataContext = new DeployEntities(ConnectionString);
            }
        }

        public string ConnectionString { get; private set; }

        public BasicRepository(string connectionString)
        {
            ConnectionString = connectionString;
        }
    }
}
