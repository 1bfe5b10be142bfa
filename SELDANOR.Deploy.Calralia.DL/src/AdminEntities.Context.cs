/*
 * Entity Framework 6 context for the admin database, with one DbSet per table and a SaveChanges
 * that turns validation failures into one readable exception. Repositories build it either from an
 * explicit connection string or through the parameterless constructor, which resolves the
 * connection string named AdminEntities from the application config. The model is mapped
 * database-first, so building the model in code is blocked. Callers change entities tracked
 * through the sets and then call SaveChanges to persist them.
 */
using System;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Text;
using System.Data.Entity.Validation;
using SELDANOR.Common.Extensions;

namespace SELDANOR.Deploy.Calralia.DL
{
    public class AdminEntities : DbContext
    {
        /// <summary>
        /// The string goes to DbContext unchanged, so it may be a full connection string or a
        /// name=... form. For this database-first model it must carry the model metadata; otherwise
        /// EF falls back to Code First and OnModelCreating throws.
        /// </summary>
        public AdminEntities(string connectionString)
            : base(connectionString)
        {
        }

        /// <summary>
        /// Entity validation failures are rethrown as a plain Exception. Its message is the
        /// GetAllMessages text followed by one "Property: message" line per error, for example
        /// "Name: The Name field is required.". Any other exception from base.SaveChanges
        /// propagates unchanged, and the caught exception is not attached as InnerException.
        /// </summary>
        public override int SaveChanges()
        {
            try
            {
                return base.SaveChanges();
            }
            catch (DbEntityValidationException ex)
            {
                var sb = new StringBuilder();

                // Each failing entity can carry several property errors, so both levels are walked
                // to list every one.
                foreach (var failure in ex.EntityValidationErrors)
                {
                    foreach (var error in failure.ValidationErrors)
                    {
                        sb.AppendLine(string.Format("{0}: {1}", error.PropertyName, error.ErrorMessage));
                    }
                }

                throw new Exception(ex.GetAllMessages() + sb.ToString());
            }
        }


        /// <summary>
        /// The name=AdminEntities form makes EF look up the connection string with that name in the
        /// application configuration file instead of treating the text as a connection string.
        /// </summary>
        public AdminEntities()
            : base("name=AdminEntities")
        {
        }
    
        /// <summary>
        /// Any attempt to build the model in code ends here with UnintentionalCodeFirstException,
        /// so the mapping must come from the designer-generated metadata.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            throw new UnintentionalCodeFirstException();
        }
    
        /// <summary>
        /// Each set is virtual, and DbContext assigns these settable DbSet properties itself when
        /// the context is constructed.
        /// </summary>
        public virtual DbSet<AgentComponent> AgentComponents { get; set; }
        public virtual DbSet<AgentComponentSetting> AgentComponentSettings { get; set; }
        public virtual DbSet<AgentInstallationComponent> AgentInstallationComponents { get; set; }
        public virtual DbSet<AgentInstallationComponentsLog> AgentInstallationComponentsLogs { get; set; }
        public virtual DbSet<Agent> Agents { get; set; }
        public virtual DbSet<CommandBatch> CommandBatches { get; set; }
        public virtual DbSet<CommandBatchesStep> CommandBatchesSteps { get; set; }
        public virtual DbSet<Component> Components { get; set; }
        public virtual DbSet<ComponentSetting> ComponentSettings { get; set; }
        public virtual DbSet<DatabaseUpdate> DatabaseUpdates { get; set; }
        public virtual DbSet<InstallationLog> InstallationLogs { get; set; }
        public virtual DbSet<Installation> Installations { get; set; }
        public virtual DbSet<InstalledApplicationComponent> InstalledApplicationComponents { get; set; }
        public virtual DbSet<InstalledApplication> InstalledApplications { get; set; }
        public virtual DbSet<LicenseHistory> LicenseHistories { get; set; }
        public virtual DbSet<ServerEnvironment> ServerEnvironments { get; set; }
        public virtual DbSet<Server> Servers { get; set; }
        public virtual DbSet<Stage> Stages { get; set; }
        public virtual DbSet<Synchronization> Synchronizations { get; set; }
        public virtual DbSet<Version> Versions { get; set; }
        public virtual DbSet<WebComponent> WebComponents { get; set; }
        public virtual DbSet<Profile> Profiles { get; set; }
        public virtual DbSet<ProfileSetting> ProfileSettings { get; set; }
        public virtual DbSet<Company> Companies { get; set; }
        public virtual DbSet<CompanyApplication> CompanyApplications { get; set; }
        public virtual DbSet<CompanyDatabas> CompanyDatabases { get; set; }
        public virtual DbSet<Instance> Instances { get; set; }
        public virtual DbSet<InstallationComponentConfigurationFile> InstallationComponentConfigurationFiles { get; set; }
        public virtual DbSet<InstallationComponentItem> InstallationComponentItems { get; set; }
        public virtual DbSet<InstallationComponentPlatformApplication> InstallationComponentPlatformApplications { get; set; }
        public virtual DbSet<InstallationComponent> InstallationComponents { get; set; }
        public virtual DbSet<InstallationComponentSetting> InstallationComponentSettings { get; set; }
        public virtual DbSet<EnvironmentInstance> EnvironmentInstances { get; set; }
        public virtual DbSet<Environment> Environments { get; set; }
        public virtual DbSet<SQLInstance> SQLInstances { get; set; }
    }

}
