/*
 * Entity with an int key, a version string in Version1 and its update date.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System;
    
    public partial class Version
    {
        public int Id { get; set; }
        public string Version1 { get; set; }
        public System.DateTime UpdateDate { get; set; }
    }
}
