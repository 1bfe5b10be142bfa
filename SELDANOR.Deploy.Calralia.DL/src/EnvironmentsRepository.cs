/*
 * Resolves stage data for environments.
 */
using System;
using System.Linq;
using SELDANOR.Common;
using System.Data.Entity;

namespace SELDANOR.Deploy.Calralia.DL
{
    public class EnvironmentsRepository : BasicRepository
    {
        public EnvironmentsRepository(string connectionString = null) : base(connectionString)
        {

        }

        /// <summary>
        /// Returns the environment's StageId, or Guid.Empty when no environment has this id.
        /// </summary>
        public Guid GetStageId(Guid environmentId)
        {
            return DataContext.Environments.Where(el => el.Id == environmentId).Select(el=>el.StageId).FirstOrDefault();
           
        }

        /// <summary>
        /// Returns the Stage with this id, or null when none exists; after GetStageId it completes
        /// an environment-to-stage lookup in a second query.
        /// </summary>
        public Stage GetStageById(Guid stageid)
        {
            return DataContext.Stages.Where(s=> s.Id == stageid).FirstOrDefault();
        }
    }
}
