/*
 * Delivery state of one CommandBatch for one AgentComponent: when it was sent, when a reply was
 * received, and any error text, all located by the BatchId and AgentComponentId pair.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System;
    
    public class CommandBatchesStep
    {
        public System.Guid Id { get; set; }
        public System.Guid AgentComponentId { get; set; }
        public System.DateTime DateSent { get; set; }
        public Nullable<System.DateTime> DateReceived { get; set; }
        public string Error { get; set; }
        public System.Guid BatchId { get; set; }
    
        public virtual AgentComponent AgentComponent { get; set; }
        public virtual CommandBatch CommandBatch { get; set; }
    }
}
