/*
 * Serialisable types describing a server: its hardware inventory, one type per Win32 WMI class,
 * and single readings of processor, memory, disk and network load. ServerHardware gathers the
 * inventory, holding a single object per class and a list where a class yields several instances.
 * Every type other than ServerHardware has a parameterless constructor for deserialisation and a
 * second one that sets all its members. RAM.GetMemoryType turns a numeric memory-type code into
 * the name stored in RAM.MemoryType. Members are marked DataMember without Order, so
 * DataContractSerializer writes them alphabetically, not in declaration order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SELDANOR.Platform.Entities.Hardware
{
    /// <summary>
    /// Everything the APM agent reads of its host's hardware, as the agent service returns it.
    /// A part that could not be read is null.
    /// </summary>
    [DataContract(Namespace = "http://services.example")]
    public class ServerHardware
    {
        /// <summary>
        /// Id of the server in the APM system; 0 until the server is registered.
        /// </summary>
        [DataMember] public int ServerId { get; set; }
        /// <summary>
        /// Inside this namespace OperatingSystem means the class below, not System.OperatingSystem,
        /// because names in the enclosing namespace are found before those brought in by using.
        /// </summary>
        [DataMember] public OperatingSystem OperatingSystem { get; set; }
        [DataMember] public ComputerSystem ComputerSystem { get; set; }
        [DataMember] public Bios Bios { get; set; }
        /// <summary>
        /// Lists hold one entry per WMI instance: one Processor per socket, one RAM per module, one
        /// HardDisk per physical disk and one NetworkAdapter per configured adapter; the other
        /// parts are single objects.
        /// </summary>
        [DataMember] public List<Processor> Processors { get; set; }
        [DataMember] public MotherBoard MotherBoard { get; set; }
        [DataMember] public List<RAM> RAM { get; set; }
        [DataMember] public PageFile PageFile { get; set; }
        [DataMember] public List<HardDisk> HardDisks { get; set; }
        [DataMember] public VideoCard VideoCard { get; set; }
        [DataMember] public List<NetworkAdapter> NetworkAdapters { get; set; }

        /// <summary>
        /// Leaves ServerId 0 and every part and list null. Lists are not created empty, so code
        /// iterating Processors or RAM must check for null first.
        /// </summary>
        public ServerHardware()
        {
        }
    }

    /// <summary>
    /// Win32_OperatingSystem: Caption, Manufacturer, Version.
    /// </summary>
    [DataContract(Namespace = "http://services.example")]
    public class OperatingSystem
    {
        /// <summary>
        /// All three are kept as WMI text. Version is a string, not System.Version, so comparing
        /// versions needs parsing.
        /// </summary>
        [DataMember] public string Caption { get; set; }
        [DataMember] public string Manufacturer { get; set; }
        [DataMember] public string Version { get; set; }

        public OperatingSystem()
        {
        }

        public OperatingSystem(string caption, string manufacturer, string version)
        {
            this.Caption = caption;
            this.Manufacturer = manufacturer;
            this.Version = version;
        }
    }

    /// <summary>
    /// Win32_ComputerSystem: Caption, Manufacturer, Model, SystemType.
    /// </summary>
    [DataContract(Namespace = "http://services.example")]
    public class ComputerSystem
    {
        [DataMember] public string Caption { get; set; }
        [DataMember] public string Manufacturer { get; set; }
        [DataMember] public string Model { get; set; }
        [DataMember] public string SystemType { get; set; }

        public ComputerSystem()
        {
        }

        public ComputerSystem(string caption, string manufacturer, string model, string systemType)
        {
            this.Caption = caption;
            this.Manufacturer = manufacturer;
            this.Model = model;
            this.SystemType = systemType;
        }
    }

    /// <summary>
    /// Win32_BIOS: Caption, Manufacturer.
    /// </summary>
    [DataContract(Namespace = "http://services.example")]
    public class Bios
    {
        [DataMember] public string Caption { get; set; }
        [DataMember] public string Manufacturer { get; set; }

        public Bios()
        {
        }

        public Bios(string caption, string manufacturer)
        {
            this.Caption = caption;
            this.Manufacturer = manufacturer;
        }
    }

    /// <summary>
    /// Win32_Processor: one processor socket.
    /// </summary>
    [DataContract(Namespace = "http://services.example")]
    public class Processor
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public string Manufacturer { get; set; }
        /// <summary>
        /// Counts are per socket, so the machine's total is the sum over Processors: two sockets of
        /// 8 cores give 16.
        /// </summary>
        [DataMember] public uint NumberOfCores { get; set; }
        [DataMember] public uint NumberOfLogicalProcessors { get; set; }

        public Processor()
        {
        }

        public Processor(string name, string manufacturer, uint numberOfCores, uint numberOfLogicalProcessors)
        {
            this.Name = name;
            this.Manufacturer = manufacturer;
            this.NumberOfCores = numberOfCores;
            this.NumberOfLogicalProcessors = numberOfLogicalProcessors;
        }
    }

    /// <summary>
    /// Win32_BaseBoard: Name, Manufacturer.
    /// </summary>
    [DataContract(Namespace = "http://services.example")]
    public class MotherBoard
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public string Manufacturer { get; set; }

        public MotherBoard()
        {
        }

        public MotherBoard(string name, string manufacturer)
        {
            this.Name = name;
            this.Manufacturer = manufacturer;
        }
    }

    /// <summary>
    /// Win32_PhysicalMemory: one memory module.
    /// </summary>
    [DataContract(Namespace = "http://services.example")]
    public class RAM
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public string Manufacturer { get; set; }

        /// <summary>
        /// Capacity in MB.
        /// </summary>
        [DataMember] public ulong Capacity { get; set; }

        /// <summary>
        /// Speed in MHz; 0 when unknown.
        /// </summary>
        [DataMember] public uint Speed { get; set; }

        /// <summary>
        /// The memory type's name, as <see cref="GetMemoryType"/> gives it.
        /// </summary>
        [DataMember] public string MemoryType { get; set; }

        public RAM()
        {
        }

        /// <summary>
        /// capacity is in MB and speed in MHz. memoryType is already a name, so a raw code passed
        /// as text such as "24" is stored unchanged. Module capacities add up to installed memory:
        /// two 8192 MB modules give 16384 MB.
        /// </summary>
        public RAM(string name, string manufacturer, ulong capacity, uint speed, string memoryType)
        {
            this.Name = name;
            this.Manufacturer = manufacturer;
            this.Capacity = capacity;
            this.Speed = speed;
            this.MemoryType = memoryType;
        }

        /// <summary>
        /// The name of a Win32_PhysicalMemory MemoryType code; codes without a name (23, and any
        /// above 26) give "Unknown".
        /// </summary>
        public string GetMemoryType(int memoryType)
        {
            // An instance method that reads no instance state, so any RAM object can translate a
            // code. For example, 24 gives "DDR3" and 26 gives "DDR4", while 23, 0 and negative
            // values match no case and give "Unknown".
            switch (memoryType)
            {
                case 1: return "Other";
                case 2: return "DRAM";
                case 3: return "Synchronous DRAM";
                case 4: return "Cache DRAM";
                case 5: return "EDO";
                case 6: return "EDRAM";
                case 7: return "VRAM";
                case 8: return "SRAM";
                case 9: return "RAM";
                case 10: return "ROM";
                case 11: return "Flash";
                case 12: return "EEPROM";
                case 13: return "FEPROM";
                case 14: return "EPROM";
                case 15: return "CDRAM";
                case 16: return "3DRAM";
                case 17: return "SDRAM";
                case 18: return "SGRAM";
                case 19: return "RDRAM";
                case 20: return "DDR";
                case 21: return "DDR2";
                case 22: return "DDR2 FB-DIMM";
                case 24: return "DDR3";
                case 25: return "FBD2";
                // 26 is the highest mapped code; a newer type needs a new case here, or it reads
                // as "Unknown".
                case 26: return "DDR4";
                default: return "Unknown";
            }
        }
    }

    /// <summary>
    /// Win32_PageFileUsage: Name, AllocatedBaseSize (MB).
    /// </summary>
    [DataContract(Namespace = "http://services.example")]
    public class PageFile
    {
        [DataMember] public string Name { get; set; }

        /// <summary>
        /// Size allocated to the page file, in MB.
        /// </summary>
        [DataMember] public uint AllocatedBaseSize { get; set; }

        public PageFile()
        {
        }

        /// <summary>
        /// allocatedBaseSize is in MB, e.g. 4096 for a 4 GB page file.
        /// </summary>
        public PageFile(string name, uint allocatedBaseSize)
        {
            this.Name = name;
            this.AllocatedBaseSize = allocatedBaseSize;
        }
    }

    /// <summary>
    /// Win32_DiskDrive: one physical disk.
    /// </summary>
    [DataContract(Namespace = "http://services.example")]
    public class HardDisk
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public string Manufacturer { get; set; }
        [DataMember] public string MediaType { get; set; }
        [DataMember] public string Model { get; set; }

        /// <summary>
        /// Size in whole GB.
        /// </summary>
        [DataMember] public ulong Size { get; set; }
        [DataMember] public uint Partitions { get; set; }
        [DataMember] public string FirmwareRevision { get; set; }
        /// <summary>
        /// InterfaceType and MediaType are WMI text kept as given, so comparisons must match WMI's
        /// spelling.
        /// </summary>
        [DataMember] public string InterfaceType { get; set; }

        public HardDisk()
        {
        }

        /// <summary>
        /// Five of the eight parameters are strings in a fixed order, so swapping two string
        /// arguments compiles without complaint.
        /// </summary>
        public HardDisk(string name, string manufacturer, string mediaType, string model, ulong size, uint partitions, string firmwareRevision, string interfaceType)
        {
            this.Name = name;
            this.Manufacturer = manufacturer;
            this.MediaType = mediaType;
            this.Model = model;
            this.Size = size;
            this.Partitions = partitions;
            this.FirmwareRevision = firmwareRevision;
            this.InterfaceType = interfaceType;
        }
    }

    /// <summary>
    /// Win32_DisplayControllerConfiguration: Name, VideoMode.
    /// </summary>
    [DataContract(Namespace = "http://services.example")]
    public class VideoCard
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public string VideoMode { get; set; }

        public VideoCard()
        {
        }

        public VideoCard(string name, string videoMode)
        {
            this.Name = name;
            this.VideoMode = videoMode;
        }
    }

    /// <summary>
    /// Win32_NetworkAdapterConfiguration: one configured network adapter.
    /// </summary>
    [DataContract(Namespace = "http://services.example")]
    public class NetworkAdapter
    {
        [DataMember] public string Description { get; set; }
        [DataMember] public string DNSDomain { get; set; }
        /// <summary>
        /// DNS values are per adapter, so two adapters of one host can report different values.
        /// </summary>
        [DataMember] public string DNSHostName { get; set; }
        [DataMember] public string DHCPServer { get; set; }
        [DataMember] public string MACAddress { get; set; }
        /// <summary>
        /// Arrays because one adapter can hold several addresses, IPv4 and IPv6 alike; IPSubnet and
        /// DefaultIPGateway are arrays for the same reason, and any of them may be null when not
        /// supplied.
        /// </summary>
        [DataMember] public string[] IPAddress { get; set; }
        [DataMember] public string[] IPSubnet { get; set; }
        [DataMember] public string[] DefaultIPGateway { get; set; }

        public NetworkAdapter()
        {
        }

        /// <summary>
        /// Stores the arrays by reference, so later changes to the caller's arrays show here.
        /// </summary>
        public NetworkAdapter(string description, string dnsDomain, string dnsHostName, string dhcpServer, string macAddress, string[] ipAddress, string[] ipSubnet, string[] defaultIPGateway)
        {
            this.Description = description;
            this.DNSDomain = dnsDomain;
            this.DNSHostName = dnsHostName;
            this.DHCPServer = dhcpServer;
            this.MACAddress = macAddress;
            this.IPAddress = ipAddress;
            this.IPSubnet = ipSubnet;
            this.DefaultIPGateway = defaultIPGateway;
        }
    }
}

namespace SELDANOR.Platform.Entities.Hardware.Metrics
{
    /// <summary>
    /// Processor load, from the "% Processor Time" counter of all processors.
    /// </summary>
    [DataContract(Namespace = "http://services.example")]
    public class CPUMetrics
    {
        /// <summary>
        /// Processor time in percent.
        /// </summary>
        [DataMember] public float ProcessorTime { get; set; }

        public CPUMetrics()
        {
        }

        /// <summary>
        /// The value covers all processors together, so 50 means half of total capacity whatever
        /// the core count.
        /// </summary>
        public CPUMetrics(float processorTime)
        {
            this.ProcessorTime = processorTime;
        }
    }

    /// <summary>
    /// Unlike RAM, which describes modules, this holds one reading of memory use.
    /// </summary>
    [DataContract(Namespace = "http://services.example")]
    public class RAMMetrics
    {
        /// <summary>
        /// Physical memory in use, in percent of the installed memory.
        /// </summary>
        [DataMember] public float UsedMemory { get; set; }

        public RAMMetrics()
        {
        }

        /// <summary>
        /// usedMemory is a percentage: 12 GB in use of 16 GB installed gives 75.
        /// </summary>
        public RAMMetrics(float usedMemory)
        {
            this.UsedMemory = usedMemory;
        }
    }

    /// <summary>
    /// Activity of all physical disks together.
    /// </summary>
    [DataContract(Namespace = "http://services.example")]
    public class HardDiskMetrics
    {
        /// <summary>
        /// Rates are summed over all physical disks, not given per disk.
        /// </summary>
        [DataMember] public float DiskReadsPerSecond { get; set; }
        [DataMember] public float DiskWritesPerSecond { get; set; }

        /// <summary>
        /// Busy time in percent.
        /// </summary>
        [DataMember] public float DiskTime { get; set; }

        public HardDiskMetrics()
        {
        }

        public HardDiskMetrics(float diskReadsPerSecond, float diskWritesPerSecond, float diskTime)
        {
            this.DiskReadsPerSecond = diskReadsPerSecond;
            this.DiskWritesPerSecond = diskWritesPerSecond;
            this.DiskTime = diskTime;
        }
    }

    /// <summary>
    /// Free space of one logical disk (counter instance, e.g. "C:").
    /// </summary>
    [DataContract(Namespace = "http://services.example")]
    public class LogicalDiskMetrics
    {
        [DataMember] public string Name { get; set; }

        /// <summary>
        /// Free space in GB.
        /// </summary>
        [DataMember] public float FreeSpace { get; set; }

        /// <summary>
        /// Free space in percent of the disk's size.
        /// </summary>
        [DataMember] public float FreeSpacePercent { get; set; }

        public LogicalDiskMetrics()
        {
        }

        /// <summary>
        /// freeSpace in GB and freeSpacePercent relate through the disk size: 50 GB free on a 200
        /// GB disk gives 25.
        /// </summary>
        public LogicalDiskMetrics(string name, float freeSpace, float freeSpacePercent)
        {
            this.Name = name;
            this.FreeSpace = freeSpace;
            this.FreeSpacePercent = freeSpacePercent;
        }
    }

    /// <summary>
    /// Traffic of one network interface since the previous reading.
    /// </summary>
    [DataContract(Namespace = "http://services.example")]
    public class NetworkMetrics
    {
        [DataMember] public string Name { get; set; }

        /// <summary>
        /// Both are int kilobytes for the span since the previous reading, so a rate needs that
        /// span's length: 6000 KB over a 60-second span is 100 KB/s. An int caps a reading just
        /// above 2.1 billion KB.
        /// </summary>
        [DataMember] public int KilobytesReceived { get; set; }
        [DataMember] public int KilobytesSent { get; set; }

        public NetworkMetrics()
        {
        }

        public NetworkMetrics(string name, int kilobytesReceived, int kilobytesSent)
        {
            this.Name = name;
            this.KilobytesReceived = kilobytesReceived;
            this.KilobytesSent = kilobytesSent;
        }
    }

    /// <summary>
    /// Uptime travels with the temperatures, so one object gives a single snapshot of both.
    /// </summary>
    [DataContract(Namespace = "http://services.example")]
    public class HardwareTemperatures
    {
        /// <summary>
        /// Time since start as a TimeSpan, which DataContractSerializer writes as an XML duration.
        /// </summary>
        [DataMember] public TimeSpan UpTime { get; set; }

        /// <summary>
        /// Degrees Celsius as text, or "Not supported".
        /// </summary>
        [DataMember] public string CPUTemperature { get; set; }

        /// <summary>
        /// One entry per disk, degrees Celsius as text, or "Not supported".
        /// </summary>
        [DataMember] public List<string> HardDiskTemperatures { get; set; }

        public HardwareTemperatures()
        {
        }

        /// <summary>
        /// Temperatures are text so that "Not supported" fits beside a reading; a consumer must try
        /// parsing rather than assume a number.
        /// </summary>
        public HardwareTemperatures(TimeSpan upTime, string cpuTemperature, List<string> hardDiskTemperatures)
        {
            this.UpTime = upTime;
            this.CPUTemperature = cpuTemperature;
            // The list is stored by reference, so entries the caller adds later appear here, in
            // whatever disk order the caller used.
            this.HardDiskTemperatures = hardDiskTemperatures;
        }
    }
}
