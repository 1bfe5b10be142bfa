using System;
using System.Linq;
using SELDANOR.Common;

namespace SELDANOR.Deploy.Calralia.DL
{
    /// <summary>
    /// Finds company databases by application.
    /// </summary>
    public class DatabaseRepository : BasicRepository
    {
        public DatabaseRepository(string connectionString = null) : base(connectionString)
        {

        }

        



        /// <summary>
        /// Returns the first database of either of the two applications below; with both present,
        /// which one comes back is not ordered. Null when the company has neither.
        /// </summary>
        public string GetSalDatabase(Guid companyId)
        {
            Guid salAppId = Guid.Parse("71C33F05-A918-47F7-B5EC-4711A7613525");
            Guid tmAppId = Guid.Parse("27CDC04D-2046-4B61-9268-4849C29DE2EE");

            return DataContext.CompanyDatabases.Where(el => el.CompanyApplication.CompanyId == companyId && (el.CompanyApplication.ApplicationId == salAppId || el.CompanyApplication.ApplicationId == tmAppId)).Select(el => el.DatabaseName).FirstOrDefault();
        }

    }
}
