// Stands in for WMI (Windows Management Instrumentation, System.Management) on a machine
// without it, such as Linux under Mono, where Mono's own System.Management throws
// NotImplementedException. Only the members the agent's callers use are here. Each WQL class
// the callers query is answered from /proc, /sys and /etc (see WmiClasses.cs). A file that
// cannot be read leaves its property absent (null) or the instance out; nothing is invented.
// Property values have the CLR types WMI gives (uint64 -> ulong, uint32 -> uint,
// uint16 -> ushort, string[] for arrays) so the callers' casts hold.
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace System.Management
{
	public class ManagementObjectSearcher : IDisposable
	{
		readonly string scope;
		readonly string query;

		public ManagementObjectSearcher(string queryString) : this(@"root\cimv2", queryString) { }

		public ManagementObjectSearcher(string scope, string queryString)
		{
			this.scope = scope;
			this.query = queryString;
		}

		/// <summary>
		/// Runs the query. Only "SELECT ... FROM Class" is understood; a WHERE clause is not
		/// applied. A class this stand-in does not answer throws NotSupportedException (real WMI
		/// throws ManagementException "Invalid class").
		/// </summary>
		public ManagementObjectCollection Get()
		{
			Match m = Regex.Match(query ?? "", @"\bfrom\s+(\w+)", RegexOptions.IgnoreCase);
			if (!m.Success) throw new ArgumentException("Unsupported WQL query: " + query);
			List<Dictionary<string, object>> rows = WmiClasses.Query(m.Groups[1].Value);
			if (rows == null)
				throw new NotSupportedException("WMI class " + m.Groups[1].Value + " in " + scope + " is not provided by this stand-in");
			var objects = new List<ManagementObject>();
			foreach (var row in rows) objects.Add(new ManagementObject(row));
			return new ManagementObjectCollection(objects);
		}

		public void Dispose() { }
	}

	public class ManagementObjectCollection : IEnumerable, IDisposable
	{
		readonly List<ManagementObject> items;

		internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }

		public int Count { get { return items.Count; } }

		public IEnumerator GetEnumerator() { return items.GetEnumerator(); }

		public void Dispose() { }
	}

	public class ManagementBaseObject : IDisposable
	{
		readonly Dictionary<string, object> properties;

		internal ManagementBaseObject(Dictionary<string, object> properties)
		{
			this.properties = new Dictionary<string, object>(properties, StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>
		/// The property's value, or null when the class lacks it or this machine cannot give it
		/// (real WMI throws ManagementException "Not found" for an unknown name).
		/// </summary>
		public object this[string propertyName] { get { return GetPropertyValue(propertyName); } }

		public object GetPropertyValue(string propertyName)
		{
			object value;
			return propertyName != null && properties.TryGetValue(propertyName, out value) ? value : null;
		}

		public void Dispose() { }
	}

	public class ManagementObject : ManagementBaseObject
	{
		internal ManagementObject(Dictionary<string, object> properties) : base(properties) { }
	}
}
