// Stand-in for the System.Management (WMI) types that 015 Tools.Common and 016 Tools.Files call,
// for builds off Windows where WMI is missing. It answers Win32_NetworkAdapterConfiguration
// (IPEnabled, IPAddress, MacAddress) from the machine's network interfaces and Win32_LogicalDisk
// (Name, DriveType) from its drives; a WHERE clause of equalities joined by "or"/"and" is applied.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace System.Management
{
	public class SelectQuery
	{
		public SelectQuery(string queryString) { QueryString = queryString; }

		public string QueryString { get; }
	}

	public class ManagementObject : IDisposable
	{
		private readonly Dictionary<string, object> _properties;

		internal ManagementObject(Dictionary<string, object> properties) { _properties = properties; }

		public object this[string propertyName]
		{
			get
			{
				object value;
				// Each row here holds only the few properties built below, so asking for any other
				// property that WMI would supply throws a ManagementException instead.
				if (!_properties.TryGetValue(propertyName, out value))
					throw new ManagementException("Not found: " + propertyName);
				return value;
			}
		}

		public void Dispose() { }
	}

	public class ManagementException : Exception
	{
		public ManagementException(string message) : base(message) { }
	}

	public class ManagementObjectCollection : IEnumerable, IDisposable
	{
		private readonly List<ManagementObject> _objects;

		internal ManagementObjectCollection(List<ManagementObject> objects) { _objects = objects; }

		public int Count { get { return _objects.Count; } }

		public IEnumerator GetEnumerator() { return _objects.GetEnumerator(); }

		public void Dispose() { }
	}

	public class ManagementObjectSearcher : IDisposable
	{
		private static readonly Regex QueryPattern = new Regex(@"^\s*select\s+\*\s+from\s+(\w+)(?:\s+where\s+(.+))?$", RegexOptions.IgnoreCase);
		private static readonly Regex ConditionPattern = new Regex(@"^\s*(\w+)\s*=\s*'?([^']*?)'?\s*$");

		private readonly string _query;

		public ManagementObjectSearcher(string queryString) { _query = queryString; }

		public ManagementObjectSearcher(SelectQuery query) : this(query.QueryString) { }

		/// <summary>
		/// In this stub only "select * from" queries on Win32_NetworkAdapterConfiguration or
		/// Win32_LogicalDisk are answered, and any other class or a select list of properties
		/// throws; WMI answers every class it knows and accepts a property list.
		/// </summary>
		public ManagementObjectCollection Get()
		{
			Match m = QueryPattern.Match(_query);
			if (!m.Success)
				throw new ManagementException("Invalid query: " + _query);

			List<Dictionary<string, object>> rows;
			switch (m.Groups[1].Value.ToLowerInvariant())
			{
				case "win32_networkadapterconfiguration": rows = NetworkAdapterConfigurations(); break;
				case "win32_logicaldisk": rows = LogicalDisks(); break;
				default: throw new ManagementException("Invalid class: " + m.Groups[1].Value);
			}

			if (m.Groups[2].Success)
				rows = rows.Where(r => Matches(r, m.Groups[2].Value)).ToList();
			return new ManagementObjectCollection(rows.Select(r => new ManagementObject(r)).ToList());
		}

		// "a = 1 or b = '2' and c = 3": "and" binds closer than "or", as in WQL.
		private static bool Matches(Dictionary<string, object> row, string where)
		{
			// Only equality conditions joined by and/or are understood here; other WQL operators
			// such as <>, LIKE or IS NULL fail the condition pattern and throw, where WMI would
			// evaluate them.
			return Regex.Split(where, @"\s+or\s+", RegexOptions.IgnoreCase)
				.Any(alternative => Regex.Split(alternative, @"\s+and\s+", RegexOptions.IgnoreCase).All(condition =>
				{
					Match c = ConditionPattern.Match(condition);
					if (!c.Success)
						throw new ManagementException("Invalid query: " + where);
					object value;
					return row.TryGetValue(c.Groups[1].Value, out value) && value != null
						&& string.Equals(Convert.ToString(value is bool ? ((bool)value ? 1 : 0) : value), c.Groups[2].Value, StringComparison.OrdinalIgnoreCase);
				}));
		}

		private static List<Dictionary<string, object>> NetworkAdapterConfigurations()
		{
			var rows = new List<Dictionary<string, object>>();
			foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
			{
				string[] addresses = nic.GetIPProperties().UnicastAddresses
					.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork || a.Address.AddressFamily == AddressFamily.InterNetworkV6)
					.Select(a => a.Address.ToString()).ToArray();
				bool ipEnabled = nic.OperationalStatus != OperationalStatus.Down && addresses.Length > 0; // loopback reports Unknown
				byte[] mac = nic.GetPhysicalAddress().GetAddressBytes();
				rows.Add(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
				{
					{ "Description", nic.Description },
					{ "IPEnabled", ipEnabled },
					{ "IPAddress", ipEnabled ? addresses : null },
					{ "MacAddress", mac.All(b => b == 0) ? null : string.Join(":", mac.Select(b => b.ToString("X2"))) },
				});
			}
			return rows;
		}

		private static List<Dictionary<string, object>> LogicalDisks()
		{
			var rows = new List<Dictionary<string, object>>();
			foreach (DriveInfo drive in DriveInfo.GetDrives())
			{
				int driveType;
				switch (drive.DriveType)
				{
					case DriveType.Removable: driveType = 2; break;
					case DriveType.Fixed: driveType = 3; break;
					case DriveType.Network: driveType = 4; break;
					case DriveType.CDRom: driveType = 5; break;
					case DriveType.Ram: driveType = 6; break;
					case DriveType.NoRootDirectory: driveType = 1; break;
					default: driveType = 0; break;
				}
				rows.Add(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
				{
					{ "Name", drive.Name.TrimEnd('\\', '/') }, // as WMI's "C:": callers append "\", so the root gives "\" (not "/\", read as UNC)
					{ "DriveType", driveType },
				});
			}
			return rows;
		}

		public void Dispose() { }
	}
}
