/*
 * Contract that returns name-to-value settings, optionally from a connection string.
 */
using System.Collections.Generic;

namespace SELDANOR.Deploy.Calralia
{
    public interface IConfigurator
    {
        Dictionary<string, string> GetSettings(string connectionString = null);
    }
}
