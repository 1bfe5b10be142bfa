using System;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Runtime.Serialization;

namespace SELDANOR.Data
{
    /// <summary>
    /// Where a SQL Server database is and how to log in to it: the instance, the database, and a
    /// SQL login (integrated security when no user is given).
    /// </summary>
    [DataContract(Namespace = "http://services.example")]
    public class ConnectionData
    {
        public ConnectionData()
        {
        }

        public ConnectionData(string connectionString)
        {
            var builder = new SqlConnectionStringBuilder(connectionString);
            Instance = builder.DataSource;
            Database = builder.InitialCatalog;
            Username = builder.IntegratedSecurity ? null : builder.UserID;
            Password = builder.IntegratedSecurity ? null : builder.Password;
        }

        public ConnectionData(string instance, string database, string username, string password)
        {
            Instance = instance;
            Database = database;
            Username = username;
            Password = password;
        }

        [DataMember] public string Instance { get; set; }
        [DataMember] public string Database { get; set; }
        [DataMember] public string Username { get; set; }
        [DataMember] public string Password { get; set; }

        /// <summary>
        /// A SqlClient connection string; without the database it connects to the instance's
        /// default one.
        /// </summary>
        public string GenerateConnectionString(bool includeDatabase = true, string applicationName = null)
        {
            var builder = new SqlConnectionStringBuilder { DataSource = Instance ?? string.Empty };
            if (includeDatabase && !string.IsNullOrWhiteSpace(Database))
                builder.InitialCatalog = Database;
            if (string.IsNullOrWhiteSpace(Username))
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.UserID = Username;
                builder.Password = Password ?? string.Empty;
            }
            if (!string.IsNullOrWhiteSpace(applicationName))
                builder.ApplicationName = applicationName;
            return builder.ConnectionString;
        }

        public ConnectionData Clone()
        {
            return new ConnectionData(Instance, Database, Username, Password);
        }

        /// <summary>
        /// Whether a connection to the database opens; any failure gives false.
        /// </summary>
        public bool CanConnect()
        {
            try
            {
                using (var connection = new SqlConnection(GenerateConnectionString()))
                {
                    connection.Open();
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Base of the Entity Framework repositories.
    /// </summary>
    public abstract class RepositoryBase<T> where T : DbContext
    {
    }
}
