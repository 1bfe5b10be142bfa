/*
 * Name/value default for a Component, read first by ComponentsRepository.GetSettings and
 * overridable by installation settings.
 */
namespace SELDANOR.Deploy.Calralia.DL
{
    using System;
    
    public class ComponentSetting
    {
        public System.Guid Id { get; set; }
        public System.Guid ComponentId { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    
        public virtual Component Component { get; set; }
    }
}
