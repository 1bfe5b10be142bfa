namespace SELDANOR.Platform.Entities.Deployment
{
    /// <summary>
    /// The state of a script update of a database, as sent to the Deploy Master's update log.
    /// </summary>
    public enum DatabaseUpdateStatusCodes
    {
        Running = 0,
        Succeeded = 1,
        Failed = 2
    }
}
