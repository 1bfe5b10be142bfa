/*
 * Updates a batch step, found by batch id and agent component id, and saves every change at once
 * through the shared context.
 */
using System;
using System.Linq;
using SELDANOR.Common;

namespace SELDANOR.Deploy.Calralia.DL
{
    public class CommandBatchesStepsRepository : BasicRepository
    {
        public CommandBatchesStepsRepository(string connectionString) : base(connectionString)
        {

        }

        /// <summary>
        /// Stamps DateSent with local server time and saves. When no step matches, it throws
        /// HandledException naming both ids. If several steps match, only the first returned is
        /// updated.
        /// </summary>
        public void SetDateSent(Guid batchId, Guid agentComponentId)
        {
            var step = DataContext.CommandBatchesSteps.Where(cbs => cbs.BatchId == batchId && cbs.AgentComponentId == agentComponentId).FirstOrDefault();

            if (step == null)
            {
                throw new HandledException("Batch step doesn't exist. batchId: " + batchId + "  agentComponentId: " + agentComponentId);
            }

            step.DateSent = DateTime.Now;
            DataContext.SaveChanges();
        }

        /// <summary>
        /// Marks the step as answered: DateReceived gets local time, and errorMessage, null
        /// included, overwrites the previous Error. A missing step throws as in SetDateSent.
        /// </summary>
        public void SetErrorMessageAndDateReceived(Guid batchId, Guid agentComponentId, string errorMessage)
        {
            var step = DataContext.CommandBatchesSteps.Where(cbs => cbs.BatchId == batchId && cbs.AgentComponentId == agentComponentId).FirstOrDefault();

            if (step == null)
            {
                throw new HandledException("Batch step doesn't exist. batchId: " + batchId + "  agentComponentId: " + agentComponentId);
            }

            step.DateReceived = DateTime.Now;
            step.Error = errorMessage;

            DataContext.SaveChanges();
        }
    }
}
