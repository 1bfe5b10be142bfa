namespace SELDANOR.Automation.Sql
{
    /// <summary>
    /// How a database package is applied to a database (see DatabaseUpdater.UpdateDatabase).
    /// The values travel through the agent's services, so their order must not change.
    /// </summary>
    public enum DatabaseDeploymentStrategy
    {
        /// <summary>
        /// The schema is upgraded in place; objects missing from the package are kept and a
        /// change that would lose data stops the deployment.
        /// </summary>
        UseSourceControlData,

        /// <summary>
        /// The database is made identical to the package: objects missing from it are dropped
        /// and changes that lose data are allowed.
        /// </summary>
        SchemaCompare,

        /// <summary>
        /// As UseSourceControlData (the package comes from a database project build).
        /// </summary>
        MSBuild,

        /// <summary>
        /// As UseSourceControlData.
        /// </summary>
        Update,

        /// <summary>
        /// Nothing of the target is dropped or lost: as Update, and besides the target's
        /// permissions, role memberships, users and logins are left as they are.
        /// </summary>
        PreserveAll
    }
}
