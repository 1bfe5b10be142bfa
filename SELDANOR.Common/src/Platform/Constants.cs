using System;

namespace SELDANOR.Platform.Entities.Constants
{
    /// <summary>
    /// Components the agent treats apart, by their id in the admin database.
    /// </summary>
    public static class Components
    {
        public static class Ids
        {
            public static readonly Guid HRPAdmin = Guid.Parse("5d3c6a1e-2f4b-4c8e-9a7d-0b1e2c3d4f50");
        }
    }
}
