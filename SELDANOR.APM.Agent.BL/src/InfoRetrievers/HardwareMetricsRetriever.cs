/*
 * Samples live load figures for the local machine: CPU, memory, disk and network usage, uptime and
 * temperatures. CPU and physical-disk rates come from PerformanceCounter objects that are kept in
 * fields and created on first use, because a rate counter only gives a meaningful NextValue once
 * it has a previous sample, so the first call reports 0. Network traffic is likewise a difference
 * against byte totals stored by the previous call. The same instance should be polled repeatedly
 * for these figures to make sense. Most failures are logged and give null, while the temperature
 * readers report "Not supported".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Net.NetworkInformation;
using SELDANOR.Logger;
using SELDANOR.Platform.Entities.Hardware.Metrics;

namespace SELDANOR.APM.Agent.BL.InfoRetrievers
{
	public class HardwareMetricsRetriever : BaseInfoRetriever
	{
		//Network
		private long BytesReceived;
		/// <summary>
		/// These hold the cumulative IPv4 byte totals from the previous GetNetwork call. Because
		/// they start at 0, the first call reports everything counted since the interface
		/// statistics began.
		/// </summary>
		private long BytesSent;
		//Hardware
		private PerformanceCounter cpuTimeCounter;
		private PerformanceCounter diskReadCounter;
		private PerformanceCounter diskWriteCounter;
		/// <summary>
		/// Holds % Idle Time; busy time is derived from it.
		/// </summary>
		private PerformanceCounter diskTime;
		
		public HardwareMetricsRetriever()		
		{
				
		}	
		public CPUMetrics GetCPU()
		{
			try
			{
				if(cpuTimeCounter == null)
					cpuTimeCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
				// The sample is clamped at 0 so that a negative value never reaches the metrics.
				return new CPUMetrics(Math.Max(0, cpuTimeCounter.NextValue()));
			}
			catch(Exception ex)
			{
				Log.Error(ex);
			}
			return null;
		}
		public RAMMetrics GetRAM()
		{
			try
			{
				// Available MBytes is an instantaneous value, so a new counter gives a usable
				// first reading.
				var memCounter = new PerformanceCounter("Memory", "Available MBytes");
				float memSize = 0;
				ManagementObjectSearcher query = new ManagementObjectSearcher("Select * from Win32_PhysicalMemory");
				ManagementObjectCollection queryCollection = query.Get();
				if (queryCollection == null || queryCollection.Count == 0) return null;
				foreach (ManagementObject memStickInfo in queryCollection)
					memSize += memStickInfo["Capacity"] as ulong? ?? 0;
				// The summed capacity in bytes is turned into megabytes to match the counter's
				// unit.
				memSize /= (1024 * 1024);
				// This is the used share in percent: with 16384 MB installed and 4096 MB
				// available, (16384 - 4096) / 16384 * 100 = 75.
				var memory = (memSize - memCounter.NextValue()) / memSize * 100;				
				return new RAMMetrics(Math.Max(0, memory));				
			}
			catch(Exception ex)
			{
				Log.Error(ex);
			}
			return null;
		}
		public HardDiskMetrics GetHardDisk()
		{
			try
			{
				if(diskReadCounter == null)
					diskReadCounter = new PerformanceCounter("PhysicalDisk", "Disk Reads/sec", "_Total");
				if(diskWriteCounter == null)
					diskWriteCounter = new PerformanceCounter("PhysicalDisk", "Disk Writes/sec", "_Total");
				if(diskTime == null)
					diskTime = new PerformanceCounter("PhysicalDisk", "% Idle Time", "_Total");
				// Busy percentage is 100 minus idle time, clamped at 0, so 85% idle gives 15. The
				// read and write rates are passed on unclamped.
				return new HardDiskMetrics(diskReadCounter.NextValue(), diskWriteCounter.NextValue(), Math.Max(0, 100 -  diskTime.NextValue()));
			}
			catch(Exception ex)
			{
				Log.Error(ex);
			}
			return null;
		}
		public List<LogicalDiskMetrics> GetLogicalDisk()
		{
			try
			{
				List<LogicalDiskMetrics> logicaldisks = new List<LogicalDiskMetrics>();
				PerformanceCounterCategory diskcounter = new PerformanceCounterCategory("LogicalDisk");
				// Every instance name that the LogicalDisk category reports is sampled as
				// returned.
				string[] instancenames = diskcounter.GetInstanceNames();
				if(instancenames == null) return null;
				foreach(string instance in instancenames)
				{
					using (var freeMemCounter = new PerformanceCounter("LogicalDisk", "Free Megabytes", instance))
					using (var freeSpaceCounter = new PerformanceCounter("LogicalDisk", "% Free Space", instance))
					{
						// Free Megabytes divided by 1024 gives gigabytes as a float, e.g. 51200
						// becomes 50.
						LogicalDiskMetrics logicaldisk = new LogicalDiskMetrics(instance, freeMemCounter.NextValue() / 1024, freeSpaceCounter.NextValue());
						logicaldisks.Add(logicaldisk);
					}
				}			
				return logicaldisks;
			}
			catch(Exception ex)
			{
				Log.Error(ex);
			}
			return null;
		}
		public NetworkMetrics GetNetwork()
		{
			try
			{
				var interfaces = NetworkInterface.GetAllNetworkInterfaces();
				if(interfaces == null || interfaces.Length == 0) return null;
				// The first interface is the fallback when none is up, so a result is returned
				// even if every interface is down.
				var activeInterface = interfaces[0];
				for (int i = 0; i < interfaces.Length; i ++)
					if (interfaces[i].OperationalStatus == OperationalStatus.Up)
					{
						activeInterface = interfaces[i];
						break;
					}
				var ipstats = activeInterface.GetIPv4Statistics();
				if(ipstats == null) return null;
				// This is the change since the previous call, in kilobytes: totals of 10240000 and
				// then 10342400 give 100. The field then moves to the new total for the next call.
				var bytesReceived = (int)((ipstats.BytesReceived - BytesReceived) / 1024);
				BytesReceived = ipstats.BytesReceived;
				var bytesSent = (int)((ipstats.BytesSent - BytesSent) / 1024);
				BytesSent = ipstats.BytesSent;
				return new NetworkMetrics(activeInterface.Name, bytesReceived, bytesSent);
			}
			catch(Exception ex)
			{
				Log.Error(ex);
			}
			return null;
		}
		public TimeSpan GetUpTime()
		{
			try
			{
				TimeSpan ts = TimeSpan.Zero;
				using (var uptime = new PerformanceCounter("System", "System Up Time"))
				{
					// The first sample only primes the counter, and the second returns the uptime
					// in seconds.
					uptime.NextValue();    
					ts = TimeSpan.FromSeconds(uptime.NextValue());
				}
				return ts;
			}
			catch(Exception ex)
			{
				Log.Error(ex);
			}
			// A failure yields a zero duration instead of null, since TimeSpan is a value type.
			return TimeSpan.Zero;
		}
        public string GetCPUTemperature()
        {
	        string result = string.Empty;
	        try 
	        {	
		        double currentValue = 0;
		        ManagementObjectSearcher query = new ManagementObjectSearcher(@"root\WMI","SELECT * FROM MSAcpi_ThermalZoneTemperature"); 
		        ManagementObjectCollection queryCollection = query.Get();
		        // No thermal zones gives null and an exception gives "Not supported". Zones
		        // without CurrentTemperature leave the result at "0".
		        if (queryCollection == null || queryCollection.Count == 0) return null;	
	
		        foreach (ManagementObject m in queryCollection)
		        {
			        if (m["CurrentTemperature"] != null)
			        {
				        currentValue = Convert.ToDouble(m["CurrentTemperature"].ToString());
				        // The value is in tenths of a kelvin, so subtracting 2732 and dividing by
				        // 10 gives Celsius, e.g. 3032 becomes 30. With several zones, the last one
				        // read wins.
				        currentValue = (currentValue - 2732) / 10.0;
			        }
		        }
		        result = currentValue.ToString();
	        }
	        catch 
	        {
		        result = "Not supported";
	        }
	        return result;
        }

        public List<string> GetHardDiskTemperature()
        {
	        List<string> hardDisks = new List<string>();
	        try
	        {
		        // SMART attribute 194 is the drive temperature; the raw value sits five bytes past
		        // the attribute id. The attributes are 12-byte entries from offset 2.
		        byte smart_Attribute_194 = 0xC2;	    
		        ManagementObjectSearcher query = new ManagementObjectSearcher(@"root\WMI","SELECT * FROM MSStorageDriver_ATAPISmartData"); 
		        ManagementObjectCollection queryCollection = query.Get();
		        // No SMART data gives null rather than an empty list.
		        if (queryCollection == null || queryCollection.Count == 0) return null;
		        foreach (ManagementObject m in queryCollection)
		        {
			        byte[] vendorSpecific = (byte[])m.GetPropertyValue("VendorSpecific");
			        int index = -1;
			        // The loop steps through offsets 2, 14, 26 and so on. It stops at the first
			        // match, or when the byte at i + 5 would fall past the array.
			        for (int i = 2; index < 0 && i + 5 < vendorSpecific.Length; i += 12)
				        if (vendorSpecific[i] == smart_Attribute_194) index = i;
			        // A drive without the attribute has no temperature to report.
			        hardDisks.Add(index < 0 ? "Not supported" : vendorSpecific[index + 5].ToString());                            
		        }
	        }
	        catch
	        {
		        // An exception adds one more "Not supported" after any drives already listed.
		        hardDisks.Add("Not supported");            
	        }
	        return hardDisks;
        }
        public HardwareTemperatures GetHardwareTemperatures()
        {
			try
			{
				// Each of the three readers handles its own errors, so this catch sees failures
				// only from building the combined result.
				return new HardwareTemperatures(GetUpTime(), GetCPUTemperature(), GetHardDiskTemperature());
			}
			catch(Exception ex)
			{
				Log.Error(ex);
			}
			return null;
        }        
	}
}
