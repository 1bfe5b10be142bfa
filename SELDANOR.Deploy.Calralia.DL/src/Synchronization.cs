/*
 * Entity recording a date and error text under a Guid key.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System;
    
    public partial class Synchronization
    {
        public System.Guid Id { get; set; }
        public System.DateTime Date { get; set; }
        public string Error { get; set; }
    }
}
