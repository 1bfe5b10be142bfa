using System;
using System.Collections.Generic;
using System.Linq;
using SELDANOR.Common;
using SELDANOR.Platform.Entities.Deployment;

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
        /// The databases of the companies marked for automatic update, with the instance, its user
        /// and the password as stored (encoded).
        /// </summary>
        public List<CompanyDatabase> GetDatabasesToAutomaticallyUpdate()
        {
            return ToCompanyDatabases(DataContext.CompanyDatabases.Where(el => el.CompanyApplication.Company.AutomaticUpdate));
        }

        /// <summary>
        /// As above, for the databases of one platform application only.
        /// </summary>
        public List<CompanyDatabase> GetDatabasesToAutomaticallyUpdate(Guid platformApplicationId)
        {
            return ToCompanyDatabases(DataContext.CompanyDatabases.Where(el => el.CompanyApplication.Company.AutomaticUpdate && el.CompanyApplication.ApplicationId == platformApplicationId));
        }

        /// <summary>
        /// The company that owns the database with this name; Guid.Empty when none does.
        /// </summary>
        public Guid GetCompanyIdByDatabase(string database)
        {
            return DataContext.CompanyDatabases.Where(el => el.DatabaseName == database).Select(el => el.CompanyApplication.CompanyId).FirstOrDefault();
        }

        private static List<CompanyDatabase> ToCompanyDatabases(IQueryable<CompanyDatabas> databases)
        {
            return databases.Select(el => new CompanyDatabase
            {
                CompanyId = el.CompanyApplication.CompanyId,
                Instance = el.Instance.Name,
                Database = el.DatabaseName,
                Username = el.Instance.Username,
                Password = el.Instance.Password
            }).ToList();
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
