/*
 * Base class for the repositories here. It keeps a connection string and hands out one
 * AdminEntities context, created on first use and then reused. All queries and SaveChanges calls
 * made through one repository instance therefore share a single change tracker.
 */
using SELDANOR.Data;
using System;

namespace SELDANOR.Deploy.Calralia.DL
{
    public class BasicRepository : RepositoryBase<AdminEntities>
    {

        public string ConnectionString { get; private set; }
        public BasicRepository(string connectionString = null)
        {
            this.ConnectionString = connectionString;
        }


        public AdminEntities dataContext = null;
        public AdminEntities DataContext
        {
            get
            {
                if (dataContext != null)
                    return dataContext;


                // A null, empty or whitespace string falls back to the connection named
                // AdminEntities in the configuration.
                if (string.IsNullOrWhiteSpace(ConnectionString))
                {
                    return dataContext = new AdminEntities();
                }
                else
                {
                    return dataContext = new AdminEntities(ConnectionString);
                }
            }
        }

        /// <summary>
        /// Returns true when the connection can be opened, and false on any exception. Either way
        /// the finally block closes the connection, even one that was already open before the call.
        /// </summary>
        public bool CanConnect()
        {
            try
            {
                if (DataContext.Database.Connection.State != System.Data.ConnectionState.Open)
                {
                    DataContext.Database.Connection.Open();
                }
                return true;
            }
            catch (Exception)
            {

            }
            finally
            {
                if (DataContext.Database.Connection.State != System.Data.ConnectionState.Closed)
                {
                    DataContext.Database.Connection.Close();
                }
            }
            return false;
        }


    }
}
