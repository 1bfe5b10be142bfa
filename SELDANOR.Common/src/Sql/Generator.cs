using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using SELDANOR.Data.Extensions;

namespace SELDANOR.Data
{
    /// <summary>
    /// Applies the data scripts of an extracted DML package to a database.
    /// </summary>
    public class Generator
    {
        private readonly SqlConnection connection;
        private readonly string folder;

        /// <param name="connection">the database to fill; opened (and closed again) as needed, so
        /// it enlists in the ambient transaction</param>
        /// <param name="folder">the folder the DML package was extracted to</param>
        public Generator(SqlConnection connection, string folder)
        {
            if (connection == null)
                throw new ArgumentNullException("connection");
            if (string.IsNullOrWhiteSpace(folder))
                throw new ArgumentNullException("folder");
            this.connection = connection;
            this.folder = folder;
        }

        /// <summary>
        /// Runs every .sql file of the folder and its subfolders, in the ordinal order of their
        /// relative paths, each batch by batch on its GO lines. Progress and the server's
        /// messages (PRINT) go to the output callback. The first failing batch stops the run with
        /// its exception.
        /// </summary>
        public void ApplyDML(Action<string> output = null)
        {
            if (!Directory.Exists(folder))
                throw new DirectoryNotFoundException("The DML folder " + folder + " does not exist.");

            string root = Path.GetFullPath(folder);
            var scripts = Directory.GetFiles(root, "*.sql", SearchOption.AllDirectories)
                .Select(file => file.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
                .ToList();

            Report(output, string.Format("Applying {0} DML script(s)...", scripts.Count));
            if (scripts.Count == 0)
                return;

            SqlInfoMessageEventHandler messages = (sender, e) => Report(output, e.Message);
            bool opened = false;
            connection.InfoMessage += messages;
            try
            {
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                    opened = true;
                }

                foreach (string script in scripts)
                {
                    Report(output, string.Format("Applying {0}...", script));
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        command.CommandText = File.ReadAllText(Path.Combine(root, script));
                        command.CommandTimeout = 0;
                        command.ExecuteNonQueryWithGos();
                    }
                }

                Report(output, "DML applied.");
            }
            finally
            {
                connection.InfoMessage -= messages;
                if (opened)
                    connection.Close();
            }
        }

        private static void Report(Action<string> output, string message)
        {
            if (output != null && !string.IsNullOrEmpty(message))
                output(message);
        }
    }
}
