/*
 * Reads hardware inventory from WMI. Each public method runs one Win32 class query through
 * ManagementObjectSearcher and maps the returned properties into a platform entity. The operating
 * system, computer system, BIOS, motherboard, page file and video card come back as the first
 * instance found, while processors, memory modules, disks and network adapters come back as lists.
 * The methods share no state and can be called in any order. Properties are read with "as", so a
 * missing or differently typed value becomes null, and numeric ones fall back to 0, while any
 * exception is logged and turns into a null result.
 */
using System;
using System.Collections.Generic;
using System.Management;
using SELDANOR.Logger;
using SELDANOR.Platform.Entities.Hardware;
using OperatingSystem = SELDANOR.Platform.Entities.Hardware.OperatingSystem;

namespace SELDANOR.APM.Agent.BL.InfoRetrievers
{
	public class HardwareInfoRetriever : BaseInfoRetriever
	{
		public HardwareInfoRetriever()
		{
			
		}
		public OperatingSystem GetOperatingSystem()
		{
			try
			{
				OperatingSystem operatingsystem = null;
				ManagementObjectSearcher query = new ManagementObjectSearcher("Select * from Win32_OperatingSystem");
				ManagementObjectCollection queryCollection = query.Get();
				// An empty query result gives null rather than an empty object. Otherwise the loop
				// returns on its first pass, so only the first operating system instance is
				// reported.
				if(queryCollection == null || queryCollection.Count == 0) return null;			
				foreach (ManagementObject mo in queryCollection)
				{
					operatingsystem = new OperatingSystem(mo["Caption"] as string, mo["Manufacturer"] as string, mo["Version"] as string);
					if (operatingsystem != null) return operatingsystem;	
				}
				return operatingsystem;
			}
			catch(Exception ex)
			{
				// Any failure, including a WMI access error, is logged here, and the method then
				// falls through to return null.
				Log.Error(ex);
			}
			return null;
		}
		public ComputerSystem GetComputerSystem()
		{
			try
			{
				ComputerSystem computersystem = null;
				ManagementObjectSearcher query = new ManagementObjectSearcher("Select * from Win32_ComputerSystem");
				ManagementObjectCollection queryCollection = query.Get();
				if(queryCollection == null || queryCollection.Count == 0) return null;
				foreach (ManagementObject mo in queryCollection)
				{
					// Four string properties; any that WMI leaves empty is passed on as null.
					computersystem = new ComputerSystem(mo["Caption"] as string, mo["Manufacturer"] as string, mo["Model"] as string, mo["SystemType"] as string);
					if (computersystem != null) return computersystem;
				}
				return computersystem;
			}
			catch(Exception ex)
			{
				Log.Error(ex);
			}
			return null;
		}
		public Bios GetBios()
		{
			try
			{
				Bios bios = null;
				ManagementObjectSearcher query = new ManagementObjectSearcher("Select * from Win32_BIOS");
				ManagementObjectCollection queryCollection = query.Get();
				if(queryCollection == null || queryCollection.Count == 0) return null;
				foreach (ManagementObject mo in queryCollection)
				{
					bios = new Bios(mo["Caption"] as string, mo["Manufacturer"] as string);
					if (bios != null) return bios;
				}
				return bios;
			}
			catch(Exception ex)
			{
				Log.Error(ex);
			}
			return null;
		}
		public List<Processor> GetProcessors()
		{
			try
			{
				List<Processor> processors = new List<Processor>();
				ManagementObjectSearcher query = new ManagementObjectSearcher("Select * from Win32_Processor");
				ManagementObjectCollection queryCollection = query.Get();
				// No matching instances gives null, the same result a failure gives, rather than
				// an empty list.
				if(queryCollection == null || queryCollection.Count == 0) return null;						
				foreach (ManagementObject mo in queryCollection)
				{
					// NumberOfCores and NumberOfLogicalProcessors fall back to 0 when they are
					// absent or are not read as uint.
					Processor processor = new Processor(mo["Name"] as string, mo["Manufacturer"] as string, (mo["NumberOfCores"] as uint?) ?? 0, (mo["NumberOfLogicalProcessors"] as uint?) ?? 0);				
					processors.Add(processor);
				}
				return processors;
			}
			catch(Exception ex)
			{
				Log.Error(ex);
			}
			return null;
		}
		public MotherBoard GetMotherBoard()
		{
			try
			{
				MotherBoard motherboard = null;
				ManagementObjectSearcher query = new ManagementObjectSearcher("Select * from Win32_BaseBoard");				
				ManagementObjectCollection queryCollection = query.Get();
				if(queryCollection == null || queryCollection.Count == 0) return null;
				foreach (ManagementObject mo in queryCollection)
				{
					motherboard = new MotherBoard(mo["Name"] as string, mo["Manufacturer"] as string);
					if (motherboard != null) return motherboard;
				}
				return motherboard;
			}
			catch(Exception ex)
			{
				Log.Error(ex);
			}
			return null;
		}
		public List<RAM> GetRAM()
		{
			try
			{
				List<RAM> rams = new List<RAM>();
				ManagementObjectSearcher query = new ManagementObjectSearcher("Select * from Win32_PhysicalMemory");
				ManagementObjectCollection queryCollection = query.Get();
				if(queryCollection == null || queryCollection.Count == 0) return null;
				foreach (ManagementObject mo in queryCollection)
				{
					// Capacity is in bytes and two integer divisions turn it into megabytes, e.g.
					// 8589934592 / 1024 / 1024 = 8192. The MemoryType code, or 0 when it is
					// absent, is handed to GetMemoryType on a separate RAM instance.
					RAM memory = new RAM(mo["Name"] as string, mo["Manufacturer"] as string, (mo["Capacity"] as ulong? ?? 0) / 1024 / 1024, (mo["Speed"] as uint?) ?? 0, new RAM().GetMemoryType(mo["MemoryType"] as ushort? ?? 0));
					rams.Add(memory);
				}
				return rams;
			}
			catch(Exception ex)
			{
				Log.Error(ex);
			}
			return null;
		}
		public PageFile GetPageFile()
		{
			try
			{
				PageFile pagefile = null;
				ManagementObjectSearcher query = new ManagementObjectSearcher("Select * from Win32_PageFileUsage");
				ManagementObjectCollection queryCollection = query.Get();
				if(queryCollection == null || queryCollection.Count == 0) return null;
				foreach (ManagementObject mo in queryCollection)
				{
					// Only the first page file instance is kept, and AllocatedBaseSize falls back
					// to 0.
					pagefile = new PageFile(mo["Name"] as string, (mo["AllocatedBaseSize"] as uint?) ?? 0);
					if (pagefile != null) return pagefile;
				}
				return pagefile;
			}
			catch(Exception ex)
			{
				Log.Error(ex);
			}
			return null;
		}
		public List<HardDisk> GetHardDisk()
		{
			try
			{
				List<HardDisk> harddisks = new List<HardDisk>();
				ManagementObjectSearcher query = new ManagementObjectSearcher("Select * from Win32_DiskDrive");
				ManagementObjectCollection queryCollection = query.Get();
				if(queryCollection == null || queryCollection.Count == 0) return null;
				
				foreach (ManagementObject mo in queryCollection)
				{
					// Size in bytes is reduced to whole gigabytes by integer division, so
					// 500107862016 becomes 465 and anything under 1 GiB becomes 0. Partitions
					// falls back to 0.
					HardDisk harddisk = new HardDisk(mo["Name"] as string, mo["Manufacturer"] as string, mo["MediaType"] as string, mo["Model"] as string, (mo["Size"] as ulong? ?? 0) / 1024 / 1024 / 1024, (mo["Partitions"] as uint?) ?? 0, mo["FirmwareRevision"] as string, mo["InterfaceType"] as string);
					harddisks.Add(harddisk);
				}
				return harddisks;
			}
			catch(Exception ex)
			{
				Log.Error(ex);
			}
			return null;
		}
		public VideoCard GetVideoCard()
		{
			try
			{
				VideoCard videocard = null;
				ManagementObjectSearcher query = new ManagementObjectSearcher("Select * from Win32_DisplayControllerConfiguration");
				ManagementObjectCollection queryCollection = query.Get();
				if(queryCollection == null || queryCollection.Count == 0) return null;
				foreach (ManagementObject mo in queryCollection)
				{
					// Name and VideoMode are read from the display controller configuration class,
					// and only the first instance is returned.
					videocard = new VideoCard(mo["Name"] as string, mo["VideoMode"] as string);
					if (videocard != null) return videocard;
				}
				return videocard;
			}
			catch(Exception ex)
			{
				Log.Error(ex);
			}
			return null;
		}		
		public List<NetworkAdapter> GetNetworkAdapter()
		{
			try
			{
				List<NetworkAdapter> networkadapters = new List<NetworkAdapter>();
				ManagementObjectSearcher query = new ManagementObjectSearcher("Select * from Win32_NetworkAdapterConfiguration");
				ManagementObjectCollection queryCollection = query.Get();
				// A query with no rows gives an empty list here, not null.
				foreach (ManagementObject mo in queryCollection)
				{
					// These direct casts throw if a property is not a string array. The exception
					// is caught below, and the whole call then returns null.
					var address = (string[])mo["IPAddress"];
					var subnet = (string[])mo["IPSubnet"];
					var gateway = (string[])mo["DefaultIPGateway"];
					// Only configurations that have an IP address, subnet and default gateway
					// array are kept; an entry where any of the three is null is skipped.
					if (address != null && subnet != null && gateway != null)
					{
						NetworkAdapter networkadapter = new NetworkAdapter(mo["Description"] as string, mo["DNSDomain"] as string, mo["DNSHostName"] as string, mo["DHCPServer"] as string, mo["MACAddress"] as string, address, subnet, gateway);        
						networkadapters.Add(networkadapter);
					}
				}
				return networkadapters;
			}
			catch(Exception ex)
			{
				Log.Error(ex);
			}
			return null;
		}
	}
}
