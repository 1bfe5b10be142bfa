/*
 * Registers packages and records database update attempts through the inherited context, and
 * checks whether any recorded update used a DacPac.
 */
using System;
using System.Data.SqlClient;
using System.Linq;

namespace SELDANOR.Deploy.Calralia.DacPac.DL
{
    public class PackagesRepository : BasicRepository
    {
        public PackagesRepository(string connectionString)
            : base(connectionString)
        {

        }

        public Guid RegisterPackage(string name, string version)
        {
            // Name and version together identify a package, so registering the same pair twice
            // returns the first id without inserting a new row.
            var existing = DataContext.Packages.FirstOrDefault(el => el.Name == name && el.Version == version);

            if (existing == null)
            {
                existing = new Package() { DateCreated = DateTime.Now, Id = Guid.NewGuid(), Name = name, Version= version};
                DataContext.Packages.Add(existing);
                DataContext.SaveChanges();
            }

            return existing.Id;
        }

        public bool HasRunDacPacOnDatabase()
        {
            try
            {
                return DataContext.DatabaseUpdates.Any(el => el.UsedDacPac);
            }
            finally
            {
                // Closes the connection whether the query returned or threw, unless it is already
                // closed.
                if (DataContext.Database.Connection.State != System.Data.ConnectionState.Closed)
                    DataContext.Database.Connection.Close();
            }
        }

        public void AddDatabaseUpdate(string version, bool usedDacPac, string error = null)
        {
            // Success is derived from the error text: null, empty or whitespace means success,
            // while an error of "timeout" gives IsSuccess false.
            DataContext.DatabaseUpdates.Add(new DatabaseUpdate() { DateApplied = DateTime.Now, Error = error, Id = Guid.NewGuid(), IsSuccess = string.IsNullOrWhiteSpace(error), UsedDacPac = usedDacPac, Version = version });
            DataContext.SaveChanges();
        }
    }
}
