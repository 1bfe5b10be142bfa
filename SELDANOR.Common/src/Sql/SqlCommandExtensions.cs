using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace SELDANOR.Data.Extensions
{
    public static class SqlCommandExtensions
    {
        /// <summary>
        /// A line holding only GO (any case, blanks around it allowed): the batch separator of
        /// sqlcmd and SSMS, which the server itself does not understand.
        /// </summary>
        private static readonly Regex BatchSeparator = new Regex(@"^[ \t]*GO[ \t]*\r?$", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

        /// <summary>
        /// Runs the command's text batch by batch, splitting it on the lines that are only GO;
        /// the command's connection, transaction, parameters and timeout serve every batch.
        /// Blank batches are skipped and the command text is put back afterwards.
        /// </summary>
        /// <returns>the rows the batches affected, added up</returns>
        public static int ExecuteNonQueryWithGos(this SqlCommand command)
        {
            if (command == null)
                throw new ArgumentNullException("command");

            string commandText = command.CommandText;
            int affected = 0;
            try
            {
                foreach (string batch in SplitBatches(commandText))
                {
                    command.CommandText = batch;
                    int rows = command.ExecuteNonQuery();
                    if (rows > 0)
                        affected += rows;
                }
            }
            finally
            {
                command.CommandText = commandText;
            }
            return affected;
        }

        /// <summary>
        /// The script's batches in order, without the GO lines and without the blank ones.
        /// </summary>
        internal static IEnumerable<string> SplitBatches(string script)
        {
            var batches = new List<string>();
            if (string.IsNullOrEmpty(script))
                return batches;

            foreach (string batch in BatchSeparator.Split(script))
            {
                if (!string.IsNullOrWhiteSpace(batch))
                    batches.Add(batch.Trim('\r', '\n'));
            }
            return batches;
        }
    }
}
