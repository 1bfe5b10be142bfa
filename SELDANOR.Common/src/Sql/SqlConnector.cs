using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SELDANOR.Data.Extensions;

namespace SELDANOR.Data
{
    /// <summary>
    /// Runs queries or stored procedures against the database of the connection data, one
    /// connection per call (enlisted in the ambient transaction, if any).
    /// </summary>
    public class SqlConnector
    {
        private readonly ConnectionData connectionData;

        public SqlConnector(ConnectionData connectionData)
        {
            if (connectionData == null)
                throw new ArgumentNullException("connectionData");
            this.connectionData = connectionData;
        }

        /// <summary>
        /// When set, the query text is the name of a stored procedure and the parameters are its
        /// arguments; otherwise it is a script, run batch by batch on its GO lines.
        /// </summary>
        public bool RunAsProcedure { get; set; }

        /// <summary>
        /// Runs the query (or procedure) with the parameters, if any.
        /// </summary>
        /// <returns>the rows it affected</returns>
        public int RunQuery(string query, List<SqlParameter> parameters = null)
        {
            int affected = 0;
            Execute(query, parameters, command =>
            {
                affected = RunAsProcedure ? command.ExecuteNonQuery() : command.ExecuteNonQueryWithGos();
            });
            return affected;
        }

        /// <summary>
        /// The first column of the first row the query (or procedure) returns, or null when it
        /// returns no row; DBNull comes back as null.
        /// </summary>
        public object RunQueryFirstValue(string query, List<SqlParameter> parameters = null)
        {
            object value = null;
            Execute(query, parameters, command => value = command.ExecuteScalar());
            return value == DBNull.Value ? null : value;
        }

        /// <summary>
        /// Hands each row the query (or procedure) returns to the reader callback, for every
        /// result set.
        /// </summary>
        internal void ReadRows(string query, Action<SqlDataReader> rowReader, List<SqlParameter> parameters)
        {
            if (rowReader == null)
                throw new ArgumentNullException("rowReader");

            Execute(query, parameters, command =>
            {
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    do
                    {
                        while (reader.Read())
                            rowReader(reader);
                    }
                    while (reader.NextResult());
                }
            });
        }

        private void Execute(string query, List<SqlParameter> parameters, Action<SqlCommand> run)
        {
            if (string.IsNullOrWhiteSpace(query))
                throw new ArgumentNullException("query");

            using (var connection = new SqlConnection(connectionData.GenerateConnectionString()))
            using (SqlCommand command = connection.CreateCommand())
            {
                command.CommandText = query;
                command.CommandType = RunAsProcedure ? CommandType.StoredProcedure : CommandType.Text;
                // Deployment scripts and the anonymization procedures may run for long.
                command.CommandTimeout = 0;
                if (parameters != null)
                {
                    foreach (SqlParameter parameter in parameters)
                    {
                        // A parameter belongs to one command only, so a copy is added: the
                        // caller's list can be used again.
                        command.Parameters.Add(((ICloneable)parameter).Clone());
                    }
                }

                connection.Open();
                run(command);
            }
        }
    }

    public static class SqlConnectorExtensions
    {
        /// <summary>
        /// Hands each row the query (or procedure) returns to the reader callback. (An extension
        /// rather than an overload, so that RunQuery(query, null) still means "no parameters".)
        /// </summary>
        public static void RunQuery(this SqlConnector connector, string query, Action<SqlDataReader> rowReader, List<SqlParameter> parameters = null)
        {
            if (connector == null)
                throw new ArgumentNullException("connector");
            connector.ReadRows(query, rowReader, parameters);
        }
    }
}
