/*
 * Describes a registered package by name and version, with its id and creation time.
 */
using System;

namespace SELDANOR.Deploy.Calralia.DacPac.DL
{
    public class Package
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public DateTime DateCreated { get; set; }
    }
}
