/*
 * Entity Framework context over the Packages and DatabaseUpdates sets, built from a given
 * connection string or from the configured entry named DeployEntities.
 */
using SELDANOR.Common.Extensions;
using System;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Text;

namespace SELDANOR.Deploy.Calralia.DacPac.DL
{
    public class DeployEntities : DbContext
    {
        public DeployEntities(string connectionString)
            : base(connectionString)
        { }

        public override int SaveChanges()
        {
            try
            {
                return base.SaveChanges();
            }
            catch (System.Data.Entity.Validation.DbEntityValidationException e)
            {
                StringBuilder sb = new StringBuilder();
                // Each property error becomes one "Property: message" line, and these lines are
                // appended to the exception's combined messages in a plain Exception, so callers
                // see which fields failed validation.
                foreach (var eve in e.EntityValidationErrors)
                {
                    foreach (var ve in eve.ValidationErrors)
                    {
                        sb.AppendLine(string.Format("{0}: {1}", ve.PropertyName, ve.ErrorMessage));
                    }
                }

                throw new Exception(e.GetAllMessages() + sb.ToString());
            }
        }

        public DeployEntities() : base("name=DeployEntities") { }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Throwing here makes the context fail if Entity Framework tries to build its model by
            // Code First, so the model must come from the connection string's mapping.
            throw new UnintentionalCodeFirstException();
        }

        public virtual DbSet<Package> Packages { get; set; }
        public virtual DbSet<DatabaseUpdate> DatabaseUpdates { get; set; }
    }
}
