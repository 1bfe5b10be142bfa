/*
 * Entity with an int key, a date, an int-typed Name and free-text details.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System;
    
    public partial class LicenseHistory
    {
        public int Id { get; set; }
        public System.DateTime Date { get; set; }
        public int Name { get; set; }
        public string Details { get; set; }
    }
}
