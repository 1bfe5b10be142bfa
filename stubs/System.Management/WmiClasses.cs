// The WMI classes the agent queries, each answered from this machine's /proc, /sys and /etc.
// A property is only set when its reading succeeded; an unreadable source leaves it absent.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Row = System.Collections.Generic.Dictionary<string, object>;

namespace System.Management
{
	internal static class WmiClasses
	{
		/// <summary>The instances of a class, or null when the class is not provided.</summary>
		internal static List<Row> Query(string wmiClass)
		{
			switch (wmiClass.ToLowerInvariant())
			{
				case "win32_operatingsystem": return OperatingSystem();
				case "win32_computersystem": return ComputerSystem();
				case "win32_bios": return Dmi("Caption", "bios_version", "Manufacturer", "bios_vendor");
				case "win32_baseboard": return Dmi("Name", "board_name", "Manufacturer", "board_vendor");
				case "win32_processor": return Processors();
				case "win32_physicalmemory": return PhysicalMemory();
				case "win32_pagefileusage": return PageFiles();
				case "win32_diskdrive": return DiskDrives();
				case "win32_displaycontrollerconfiguration": return DisplayControllers();
				case "win32_networkadapterconfiguration": return NetworkAdapters();
				case "msacpi_thermalzonetemperature": return ThermalZones();
				// SMART data needs root and ioctls on Linux: nothing readable, so no instances.
				case "msstoragedriver_atapismartdata":
				// Windows start-up commands and AT jobs have no Linux counterpart read here.
				case "win32_startupcommand":
				case "win32_scheduledjob":
					return new List<Row>();
				default: return null;
			}
		}

		// ---- helpers ----

		static string Read(string path)
		{
			try
			{
				string s = File.ReadAllText(path).Trim();
				return s.Length == 0 ? null : s;
			}
			catch { return null; }
		}

		static string[] Lines(string path)
		{
			try { return File.ReadAllLines(path); }
			catch { return new string[0]; }
		}

		static IEnumerable<string> Dirs(string path, string pattern)
		{
			try { return Directory.GetDirectories(path, pattern).OrderBy(d => d, StringComparer.Ordinal).ToList(); }
			catch { return new string[0]; }
		}

		static void Put(Row row, string name, object value)
		{
			if (value != null) row[name] = value;
		}

		static string Hostname() { return Read("/proc/sys/kernel/hostname"); }

		static string OsRelease(string key)
		{
			foreach (string line in Lines("/etc/os-release"))
				if (line.StartsWith(key + "=", StringComparison.Ordinal))
				{
					string v = line.Substring(key.Length + 1).Trim().Trim('"', '\'');
					return v.Length == 0 ? null : v;
				}
			return null;
		}

		[DllImport("libc", EntryPoint = "uname")] static extern int uname(byte[] buf);
		[DllImport("libc", EntryPoint = "readlink")] static extern IntPtr readlink(string path, byte[] buf, IntPtr size);

		static string Machine()
		{
			string arch = Read("/proc/sys/kernel/arch");
			if (arch != null) return arch;
			try
			{
				// struct utsname on Linux: six 65-byte fields; machine is the fifth.
				var buf = new byte[6 * 65];
				if (uname(buf) != 0) return null;
				string m = Encoding.ASCII.GetString(buf, 4 * 65, 65).TrimEnd('\0');
				return m.Length == 0 ? null : m;
			}
			catch { return null; }
		}

		static string LinkTarget(string path)
		{
			try
			{
				var buf = new byte[4096];
				long n = (long)readlink(path, buf, (IntPtr)buf.Length);
				return n > 0 ? Encoding.UTF8.GetString(buf, 0, (int)n) : null;
			}
			catch { return null; }
		}

		static string Uevent(string path, string key)
		{
			foreach (string line in Lines(path))
				if (line.StartsWith(key + "=", StringComparison.Ordinal)) return line.Substring(key.Length + 1);
			return null;
		}

		// ---- classes ----

		static List<Row> OperatingSystem()
		{
			var row = new Row();
			Put(row, "Caption", OsRelease("PRETTY_NAME") ?? OsRelease("NAME"));
			Put(row, "Manufacturer", OsRelease("VENDOR_NAME"));
			Put(row, "Version", Read("/proc/sys/kernel/osrelease"));
			return new List<Row> { row };
		}

		static List<Row> ComputerSystem()
		{
			var row = new Row();
			string host = Hostname();
			Put(row, "Caption", host);
			Put(row, "Manufacturer", Read("/sys/class/dmi/id/sys_vendor"));
			Put(row, "Model", Read("/sys/class/dmi/id/product_name"));
			string machine = Machine();
			switch (machine)
			{
				// WMI's wording for the machine architecture; any other is given as uname says.
				case "x86_64": machine = "x64-based PC"; break;
				case "i386": case "i486": case "i586": case "i686": machine = "X86-based PC"; break;
				case "aarch64": machine = "ARM64-based PC"; break;
			}
			Put(row, "SystemType", machine);
			return new List<Row> { row };
		}

		/// <summary>
		/// One instance from /sys/class/dmi/id, present only if at least one of the files is
		/// readable. Pairs are WMI property name, DMI file name.
		/// </summary>
		static List<Row> Dmi(params string[] pairs)
		{
			var row = new Row();
			for (int i = 0; i < pairs.Length; i += 2)
				Put(row, pairs[i], Read("/sys/class/dmi/id/" + pairs[i + 1]));
			return row.Count == 0 ? new List<Row>() : new List<Row> { row };
		}

		/// <summary>One instance per physical package ("physical id") in /proc/cpuinfo.</summary>
		static List<Row> Processors()
		{
			var blocks = new List<Dictionary<string, string>>();
			Dictionary<string, string> cur = null;
			foreach (string line in Lines("/proc/cpuinfo"))
			{
				int colon = line.IndexOf(':');
				if (line.Trim().Length == 0 || colon < 0) { cur = null; continue; }
				if (cur == null) blocks.Add(cur = new Dictionary<string, string>());
				string key = line.Substring(0, colon).Trim();
				if (!cur.ContainsKey(key)) cur[key] = line.Substring(colon + 1).Trim();
			}
			Func<Dictionary<string, string>, string, string> get = (b, k) => { string v; return b.TryGetValue(k, out v) && v.Length > 0 ? v : null; };
			var result = new List<Row>();
			foreach (var package in blocks.Where(b => b.ContainsKey("processor")).GroupBy(b => get(b, "physical id") ?? "0"))
			{
				var first = package.First();
				var row = new Row();
				Put(row, "Name", get(first, "model name"));
				Put(row, "Manufacturer", get(first, "vendor_id"));
				uint cores;
				if (uint.TryParse(get(first, "cpu cores"), out cores)) row["NumberOfCores"] = cores;
				else if (package.Any(b => get(b, "core id") != null))
					row["NumberOfCores"] = (uint)package.Select(b => get(b, "core id")).Distinct().Count();
				row["NumberOfLogicalProcessors"] = (uint)package.Count();
				result.Add(row);
			}
			return result;
		}

		/// <summary>
		/// One instance per populated SMBIOS memory device (DMI type 17) when those tables are
		/// readable (usually root only). Otherwise a single instance whose Capacity is MemTotal
		/// from /proc/meminfo: a real reading of total memory, not of a bank, and slightly below
		/// the installed amount since the kernel keeps some for itself. Its other properties are
		/// absent.
		/// </summary>
		static List<Row> PhysicalMemory()
		{
			var result = new List<Row>();
			foreach (string dir in Dirs("/sys/firmware/dmi/entries", "17-*"))
			{
				byte[] raw;
				try { raw = File.ReadAllBytes(Path.Combine(dir, "raw")); }
				catch { continue; }
				Row row = MemoryDevice(raw);
				if (row != null) result.Add(row);
			}
			if (result.Count > 0) return result;

			foreach (string line in Lines("/proc/meminfo"))
			{
				string[] parts = line.Split(new[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries);
				ulong kb;
				if (parts.Length >= 2 && parts[0] == "MemTotal" && ulong.TryParse(parts[1], out kb))
					result.Add(new Row { { "Capacity", kb * 1024 } });
			}
			return result;
		}

		/// <summary>An SMBIOS type 17 structure as a WMI row; null for an empty slot.</summary>
		internal static Row MemoryDevice(byte[] raw)
		{
			if (raw.Length < 0x15 || raw[0] != 17 || raw[1] < 0x15 || raw[1] > raw.Length) return null;
			int len = raw[1];
			Func<int, int> word = o => raw[o] | raw[o + 1] << 8;
			Func<int, string> text = o =>
			{
				int index = o < len ? raw[o] : 0, pos = len;
				if (index == 0) return null;
				for (int i = 1; pos < raw.Length; i++)
				{
					int end = Array.IndexOf(raw, (byte)0, pos);
					if (end < 0 || end == pos) return null;
					if (i == index) { string s = Encoding.ASCII.GetString(raw, pos, end - pos).Trim(); return s.Length == 0 ? null : s; }
					pos = end + 1;
				}
				return null;
			};
			int size = word(0x0C);
			ulong bytes;
			if (size == 0 || size == 0xFFFF) return null;
			if (size == 0x7FFF && len >= 0x20)
				bytes = (ulong)(BitConverter.ToUInt32(raw, 0x1C) & 0x7FFFFFFF) << 20;
			else if ((size & 0x8000) != 0) bytes = (ulong)(size & 0x7FFF) << 10;
			else bytes = (ulong)size << 20;
			var row = new Row { { "Capacity", bytes } };
			Put(row, "Name", text(0x10));
			// WMI's MemoryType codes for the SMBIOS types that have one; others stay absent.
			var types = new Dictionary<int, ushort> { { 0x03, 2 }, { 0x0F, 17 }, { 0x11, 19 }, { 0x12, 20 }, { 0x13, 21 }, { 0x14, 22 }, { 0x18, 24 }, { 0x19, 25 }, { 0x1A, 26 } };
			ushort type;
			if (types.TryGetValue(raw[0x12], out type)) row["MemoryType"] = type;
			if (len >= 0x17 && word(0x15) != 0 && word(0x15) != 0xFFFF) row["Speed"] = (uint)word(0x15);
			Put(row, "Manufacturer", text(0x17));
			return row;
		}

		/// <summary>One instance per line of /proc/swaps; sizes in MB as WMI gives them.</summary>
		static List<Row> PageFiles()
		{
			var result = new List<Row>();
			foreach (string line in Lines("/proc/swaps").Skip(1))
			{
				string[] f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				ulong size, used;
				if (f.Length < 4 || !ulong.TryParse(f[2], out size) || !ulong.TryParse(f[3], out used)) continue;
				result.Add(new Row { { "Name", f[0].Replace("\\040", " ") }, { "AllocatedBaseSize", (uint)(size / 1024) }, { "CurrentUsage", (uint)(used / 1024) } });
			}
			return result;
		}

		/// <summary>
		/// One instance per disk in /sys/block that is backed by a device (so loop, ram, zram and
		/// device-mapper volumes are left out); optical (sr) and floppy (fd) drives are not disk
		/// drives in WMI either.
		/// </summary>
		static List<Row> DiskDrives()
		{
			var result = new List<Row>();
			foreach (string dir in Dirs("/sys/block", "*"))
			{
				string name = Path.GetFileName(dir);
				if (name.StartsWith("sr") || name.StartsWith("fd") || !Directory.Exists(Path.Combine(dir, "device"))) continue;
				var row = new Row { { "Name", "/dev/" + name }, { "DeviceID", "/dev/" + name } };
				ulong sectors;
				if (ulong.TryParse(Read(Path.Combine(dir, "size")), out sectors)) row["Size"] = sectors * 512; // sysfs counts 512-byte sectors
				string dev = Path.Combine(dir, "device");
				Put(row, "Manufacturer", Read(Path.Combine(dev, "vendor")));
				Put(row, "Model", Read(Path.Combine(dev, "model")));
				Put(row, "FirmwareRevision", Read(Path.Combine(dev, "rev")) ?? Read(Path.Combine(dev, "firmware_rev")));
				Put(row, "SerialNumber", Read(Path.Combine(dir, "serial")) ?? Read(Path.Combine(dev, "serial")));
				row["Partitions"] = (uint)Dirs(dir, name + "*").Count(p => File.Exists(Path.Combine(p, "partition")));
				// The bus, in WMI's words, from where the disk sits in the device tree.
				string path = LinkTarget(dir) ?? "";
				string iface = path.Contains("/usb") ? "USB" : path.Contains("/ata") ? "IDE"
					: path.Contains("/nvme") || (Uevent(Path.Combine(dev, "uevent"), "MODALIAS") ?? "").StartsWith("scsi:") ? "SCSI" : null;
				Put(row, "InterfaceType", iface);
				string removable = Read(Path.Combine(dir, "removable"));
				Put(row, "MediaType", removable == "1" ? "Removable Media" : removable != "0" ? null
					: iface == "USB" ? "External hard disk media" : "Fixed hard disk media");
				result.Add(row);
			}
			return result;
		}

		/// <summary>
		/// One instance per DRM card in /sys/class/drm: Name is its kernel driver, VideoMode the
		/// first mode of its first connected output. None when the machine has no DRM devices.
		/// </summary>
		static List<Row> DisplayControllers()
		{
			var result = new List<Row>();
			foreach (string dir in Dirs("/sys/class/drm", "card*"))
			{
				string card = Path.GetFileName(dir);
				if (card.Substring(4).Any(c => !char.IsDigit(c)) || card.Length == 4) continue;
				var row = new Row();
				Put(row, "Name", Uevent(Path.Combine(dir, "device", "uevent"), "DRIVER"));
				foreach (string output in Dirs("/sys/class/drm", card + "-*"))
				{
					string mode = Read(Path.Combine(output, "status")) == "connected" ? Lines(Path.Combine(output, "modes")).FirstOrDefault() : null;
					string[] wh = (mode ?? "").Split('x');
					if (wh.Length == 2) { row["VideoMode"] = wh[0] + " by " + wh[1] + " pixels"; break; }
				}
				result.Add(row);
			}
			return result;
		}

		/// <summary>
		/// One instance per interface in /sys/class/net except loopback. IPv4 addresses and masks
		/// come from System.Net.NetworkInformation; IPv6 addresses and prefix lengths from
		/// /proc/net/if_inet6; gateways from the default routes in /proc/net/route and
		/// /proc/net/ipv6_route. Arrays are null when empty, as in WMI.
		/// </summary>
		static List<Row> NetworkAdapters()
		{
			NetworkInterface[] nics;
			try { nics = NetworkInterface.GetAllNetworkInterfaces(); }
			catch { nics = new NetworkInterface[0]; }
			var result = new List<Row>();
			foreach (string dir in Dirs("/sys/class/net", "*"))
			{
				string name = Path.GetFileName(dir);
				if (Read(Path.Combine(dir, "type")) == "772") continue; // ARPHRD_LOOPBACK
				var row = new Row { { "Description", name } };
				string mac = Read(Path.Combine(dir, "address"));
				if (mac != null && mac.Replace("0", "").Replace(":", "").Length > 0) row["MACAddress"] = mac.ToUpperInvariant();

				var addresses = new List<string>();
				var subnets = new List<string>();
				var gateways = new List<string>();
				IPInterfaceProperties props = null;
				try
				{
					NetworkInterface nic = nics.FirstOrDefault(n => n.Name == name);
					props = nic == null ? null : nic.GetIPProperties();
					if (props != null)
						foreach (UnicastIPAddressInformation u in props.UnicastAddresses)
							if (u.Address.AddressFamily == AddressFamily.InterNetwork && u.IPv4Mask != null)
							{
								addresses.Add(u.Address.ToString());
								subnets.Add(u.IPv4Mask.ToString());
							}
				}
				catch { }
				foreach (string line in Lines("/proc/net/if_inet6"))
				{
					string[] f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
					if (f.Length < 6 || f[5] != name || f[0].Length != 32) continue;
					addresses.Add(Ipv6(f[0]));
					subnets.Add(Convert.ToInt32(f[2], 16).ToString());
				}
				foreach (string line in Lines("/proc/net/route").Skip(1))
				{
					string[] f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
					// Default route with the RTF_GATEWAY flag; the address is printed in host order.
					if (f.Length >= 4 && f[0] == name && f[1] == "00000000" && (Convert.ToInt32(f[3], 16) & 2) != 0)
						gateways.Add(new IPAddress(Convert.ToInt64(f[2], 16)).ToString());
				}
				foreach (string line in Lines("/proc/net/ipv6_route"))
				{
					string[] f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
					if (f.Length >= 10 && f[9] == name && f[1] == "00" && f[0].Trim('0').Length == 0 && f[4].Trim('0').Length > 0)
						gateways.Add(Ipv6(f[4]));
				}
				if (addresses.Count > 0)
				{
					row["IPAddress"] = addresses.ToArray();
					row["IPSubnet"] = subnets.ToArray();
					Put(row, "DNSHostName", Hostname());
				}
				if (gateways.Count > 0) row["DefaultIPGateway"] = gateways.Distinct().ToArray();
				try
				{
					if (props != null && !string.IsNullOrEmpty(props.DnsSuffix)) row["DNSDomain"] = props.DnsSuffix;
				}
				catch { }
				string ifindex = Read(Path.Combine(dir, "ifindex"));
				// systemd-networkd's lease file, when the interface got its address that way.
				Put(row, "DHCPServer", ifindex == null ? null : Uevent("/run/systemd/netif/leases/" + ifindex, "SERVER_ADDRESS"));
				result.Add(row);
			}
			return result;
		}

		static string Ipv6(string hex32)
		{
			var bytes = new byte[16];
			for (int i = 0; i < 16; i++) bytes[i] = Convert.ToByte(hex32.Substring(2 * i, 2), 16);
			return new IPAddress(bytes).ToString();
		}

		/// <summary>
		/// One instance per readable /sys/class/thermal/thermal_zone*; the kernel gives
		/// millidegrees Celsius, WMI tenths of a kelvin.
		/// </summary>
		static List<Row> ThermalZones()
		{
			var result = new List<Row>();
			foreach (string dir in Dirs("/sys/class/thermal", "thermal_zone*"))
			{
				long milli;
				if (!long.TryParse(Read(Path.Combine(dir, "temp")), out milli)) continue;
				double tenthsKelvin = Math.Round(milli / 100.0 + 2731.5);
				if (tenthsKelvin < 0) continue;
				result.Add(new Row { { "CurrentTemperature", (uint)tenthsKelvin } });
			}
			return result;
		}
	}
}
