using System.Data.SQLite;
using System.IO;
using SELDANOR.Data;
using SELDANOR.Deploy.Calralia.DL;

namespace SELDANOR.Deploy.Calralia.Tests
{
    /// <summary>
    /// A new, empty admin database (and DeployEntities store) made from the shipped SQLite schemas;
    /// its connection data names it the way the agent's requests do.
    /// </summary>
    internal static class AdminDatabase
    {
        public static ConnectionData Create()
        {
            string name = Path.Combine(AgentTests.NewFolder(), "Admin");
            Run(name + ".sqlite", "AdminEntities.sql");
            Run(name + ".deploy.sqlite", "DeployEntities.sql");
            return new ConnectionData("127.0.0.1", name, null, null);
        }

        public static AdminEntities Context(ConnectionData connectionData)
        {
            return new AdminEntities(DatabasesManager.GetAdminConnectionString(connectionData));
        }

        private static void Run(string file, string schema)
        {
            using (var connection = new SQLiteConnection("Data Source=" + file))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = File.ReadAllText(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Schema", schema));
                command.ExecuteNonQuery();
            }
        }
    }
}
