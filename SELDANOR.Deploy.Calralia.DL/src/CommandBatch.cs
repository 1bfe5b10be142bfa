/*
 * A command with its Data payload and the time it was added, fanned out as CommandBatchesSteps
 * that each track one agent component.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System;
    using System.Collections.Generic;
    
    public class CommandBatch
    {
        public CommandBatch()
        {
            this.CommandBatchesSteps = new HashSet<CommandBatchesStep>();
        }
    
        public System.Guid Id { get; set; }
        public System.DateTime DateAdded { get; set; }
        public string Command { get; set; }
        public string Data { get; set; }
    
        public virtual ICollection<CommandBatchesStep> CommandBatchesSteps { get; set; }
    }
}
