using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Data.Common;
using System.ComponentModel.Design;
using System.Drawing.Design;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using rro230o;
namespace System.Data.CData.RSS {

[TypeConverter(typeof(System.Data.CData.RSS.RSSConnectionStringBuilderPropertySorter))]
[DefaultProperty(nameof(SSLServerCert))]
public class RSSConnectionStringBuilder : DbConnectionStringBuilder
{
	#region Field
	private string _platform;
	private PlatformPropertyManager _platPropertyManager;
	private Dictionary<string, string> _undocumentedProperties;
	private List<string> _providerUndocumentedPropertyList;
	#endregion

	#region Constructors
	/// <summary>
	/// An empty string gives the default platform "ado". GetPlatform needs a non-null string
	/// because it calls IndexOf on it.
	/// </summary>
	public RSSConnectionStringBuilder() : this("") {}
	/// <summary>
	/// A single static Regex is shared by all instances. Its Replace method can be called from
	/// several threads at once.
	/// </summary>
	private static Regex regex = new Regex(@"\s+");
	private ReadOnlyCollection<string> _validKeyWords = null;
	private StringComparer _comparer =StringComparer.OrdinalIgnoreCase;

	public RSSConnectionStringBuilder(string connString)
	{
		// The platform is read before Clear because Clear goes through PropertyManagerInternal,
		// which builds its manager from _platform only once. If the order were swapped, the
		// manager would be built for a null platform and then kept.
		_platform = GetPlatform(connString);
		// Clear runs before the connection string is assigned, so parsing starts from the
		// manager's reset state and with no undocumented values left over.
		Clear();
		ConnectionString = connString;
	}
	#endregion

	#region Internal Property
	[Browsable(false)]
	internal PlatformPropertyManager PropertyManagerInternal
	{
		get
		{
			// The manager is created on first use and then cached. Changing _platform afterwards
			// has no effect on an instance whose manager already exists.
			if (_platPropertyManager == null)
			{
				_platPropertyManager = PlatformPropertyManager.ForPlatform(_platform);
			}
			return _platPropertyManager;
		}
	}
	#endregion	

	#region Properties
	
	/// <summary>
	/// The getter rebuilds the string from the manager's values and does not return the base text.
	/// Keys come out lowercased, in Keys order, with values formatted in the invariant culture, so
	/// the output is the same on any locale.
	/// </summary>
	public string ConnectionString {
		get
		{
			ConnectionStringWriter ret = new ConnectionStringWriter();
			foreach (string keyword in Keys)
			{
					string keywordStr = keyword.ToLowerInvariant();
					object val;
					if (ShouldSerialize(keywordStr) && TryGetValue(keywordStr, out val))
					{
						ret.Add(keywordStr, (this[keywordStr] == null ? null : Convert.ToString(this[keywordStr],CultureInfo.InvariantCulture)));
					}
			}
			// Undocumented values are appended after the documented ones, in the order of the
			// provider list. A stored key is written only if it appears in that list.
			foreach (string d in ProviderUndocumentedPropertyList)
			{
				string keywordStr = d.ToLowerInvariant();
				if (UndocumentedProperties.ContainsKey(keywordStr))
				{
					ret.Add(keywordStr, UndocumentedProperties[keywordStr]);
				}
			}
			return ret.GetConnectionString();
		}
		set
		{
			// A null or empty value goes straight to the base class, which clears its stored
			// pairs.
			if (string.IsNullOrEmpty(value))
			{
				base.ConnectionString = value;
			}
			else
			{
				ConnectionStringReader reader = new ConnectionStringReader(value);
				ConnectionStringWriter writer = new ConnectionStringWriter();
				ConnectionStringPair pair;
				// Pairs are read one at a time until ReadPair returns null. Each is re-added in the order
				// read, and the rebuilt string is what the base class stores.
				while((pair = reader.ReadPair()) != null)
				{
					writer.Add(pair.Key, pair.Value);
				}
				base.ConnectionString = writer.GetConnectionString();
			}
		}
	}

#region authorizationProperties
/// <summary>
///The scheme used for HTTP authentication. Accepted entries are NTLM, Basic, Digest, Negotiate and None.
/// </summary>
[Category("Authentication")]
[Description("The scheme used for HTTP authentication. Accepted entries are NTLM, Basic, Digest, Negotiate and None.")]
[DisplayName("Auth Scheme")]
[DefaultValue("None")]
[CandidateValue("None,Basic,Digest,NTLM,Negotiate")]
[RefreshProperties(RefreshProperties.All)]
[TypeConverter(typeof(System.Data.CData.RSS.RSSConnectionStringBuilderConverter))]
public string AuthScheme
{
	// Every typed property follows the same pattern. The getter returns the manager field of
	// the declared type. The setter writes to the manager first, then mirrors the value into
	// the base dictionary under the DisplayName text, so that name and the key passed to SetValue
	// must stay identical.
	get
	{
		return PropertyManagerInternal.AuthScheme;
	}
	set
	{
		PropertyManagerInternal.AuthScheme = value;
		SetValue("Auth Scheme", value);
	}
}
#endregion
#region authorizationProperties
/// <summary>
///The token used for authentication.
/// </summary>
[Category("Authentication")]
[Description("The token used for authentication.")]
[DisplayName("Auth Token")]
[DefaultValue("")]
[RefreshProperties(RefreshProperties.All)]
public string AuthToken
{
	get
	{
		return PropertyManagerInternal.AuthToken;
	}
	set
	{
		PropertyManagerInternal.AuthToken = value;
		SetValue("Auth Token", value);
	}
}
#endregion
#region cachingProperties
/// <summary>
///Automatically caches the results of SELECT queries into a cache database specified by either CacheLocation or both of CacheConnection and CacheProvider .
/// </summary>
[Category("Caching")]
[Description("Automatically caches the results of SELECT queries into a cache database specified by either CacheLocation or both of CacheConnection and CacheProvider .")]
[DisplayName("Auto Cache")]
[DefaultValue(false)]
[RefreshProperties(RefreshProperties.All)]
public bool AutoCache
{
	get
	{
		return PropertyManagerInternal.AutoCache;
	}
	set
	{
		PropertyManagerInternal.AutoCache = value;
		SetValue("Auto Cache", value);
	}
}
#endregion
#region connectionAdvancedProperties
/// <summary>
///The maximum size of each batch operation to submit.
/// </summary>
[Category("SCC_ROMCategorizationReactAPIConnector_13")]
[Description("The maximum size of each batch operation to submit.")]
[DisplayName("Batch Size")]
[DefaultValue(0)]
[RefreshProperties(RefreshProperties.All)]
public int BatchSize
{
	get
	{
		return PropertyManagerInternal.BatchSize;
	}
	set
	{
		PropertyManagerInternal.BatchSize = value;
		SetValue("Batch Size", value);
	}
}
#endregion
#region Schema
/// <summary>
///This property restricts the schemas reported to a subset of the available schemas. For example, BrowsableSchemas=SchemaA,SchemaB,SchemaC.
/// </summary>
[Category("Schema")]
[Description("This property restricts the schemas reported to a subset of the available schemas. For example, BrowsableSchemas=SchemaA,SchemaB,SchemaC.")]
[DisplayName("Browsable Schemas")]
[DefaultValue("")]
[RefreshProperties(RefreshProperties.All)]
public string BrowsableSchemas
{
	get
	{
		return PropertyManagerInternal.BrowsableSchemas;
	}
	set
	{
		PropertyManagerInternal.BrowsableSchemas = value;
		SetValue("Browsable Schemas", value);
	}
}
#endregion
#region cachingProperties
/// <summary>
///The connection string for the cache database. This property is always used in conjunction with CacheProvider . Setting both properties will override the value set for CacheLocation for caching data.
/// </summary>
[Category("Caching")]
[Description("The connection string for the cache database. This property is always used in conjunction with CacheProvider . Setting both properties will override the value set for CacheLocation for caching data.")]
[DisplayName("Cache Connection")]
[DefaultValue("")]
[RefreshProperties(RefreshProperties.All)]
public string CacheConnection
{
	get
	{
		return PropertyManagerInternal.CacheConnection;
	}
	set
	{
		PropertyManagerInternal.CacheConnection = value;
		SetValue("Cache Connection", value);
	}
}
#endregion
#region cachingProperties
/// <summary>
///Specifies the path to the cache when caching to a file.
/// </summary>
[Category("Caching")]
[Description("Specifies the path to the cache when caching to a file.")]
[DisplayName("Cache Location")]
[DefaultValue("%APPDATA%\\CData\\RSS Data Provider")]
[RefreshProperties(RefreshProperties.All)]
[Editor(typeof(FolderSelector),typeof(UITypeEditor))]
public string CacheLocation
{
	get
	{
		return PropertyManagerInternal.CacheLocation;
	}
	set
	{
		PropertyManagerInternal.CacheLocation = value;
		SetValue("Cache Location", value);
	}
}
#endregion
#region cachingProperties
/// <summary>
///This property determines whether or not to cache the table metadata to a file store.
/// </summary>
[Category("Caching")]
[Description("This property determines whether or not to cache the table metadata to a file store.")]
[DisplayName("Cache Metadata")]
[DefaultValue(false)]
[RefreshProperties(RefreshProperties.All)]
public bool CacheMetadata
{
	get
	{
		return PropertyManagerInternal.CacheMetadata;
	}
	set
	{
		PropertyManagerInternal.CacheMetadata = value;
		SetValue("Cache Metadata", value);
	}
}
#endregion
#region cachingProperties
/// <summary>
///The name of the provider to be used to cache data.
/// </summary>
[Category("Caching")]
[Description("The name of the provider to be used to cache data.")]
[DisplayName("Cache Provider")]
[DefaultValue("")]
[RefreshProperties(RefreshProperties.All)]
public string CacheProvider
{
	get
	{
		return PropertyManagerInternal.CacheProvider;
	}
	set
	{
		PropertyManagerInternal.CacheProvider = value;
		SetValue("Cache Provider", value);
	}
}
#endregion
#region cachingProperties
/// <summary>
///The tolerance for stale data in the cache specified in seconds when using AutoCache .
/// </summary>
[Category("Caching")]
[Description("The tolerance for stale data in the cache specified in seconds when using AutoCache .")]
[DisplayName("Cache Tolerance")]
[DefaultValue(600)]
[RefreshProperties(RefreshProperties.All)]
public int CacheTolerance
{
	get
	{
		return PropertyManagerInternal.CacheTolerance;
	}
	set
	{
		PropertyManagerInternal.CacheTolerance = value;
		SetValue("Cache Tolerance", value);
	}
}
#endregion
#region connectionAdvancedProperties
/// <summary>
///The maximum lifetime of a connection in seconds. Once the time has elapsed, the connection object is disposed.
/// </summary>
[Category("SCC_ROMCategorizationReactAPIConnector_13")]
[Description("The maximum lifetime of a connection in seconds. Once the time has elapsed, the connection object is disposed.")]
[DisplayName("Connection Life Time")]
[DefaultValue(0)]
[RefreshProperties(RefreshProperties.All)]
public int ConnectionLifeTime
{
	get
	{
		return PropertyManagerInternal.ConnectionLifeTime;
	}
	set
	{
		PropertyManagerInternal.ConnectionLifeTime = value;
		SetValue("Connection Life Time", value);
	}
}
#endregion
#region firewallProperties
/// <summary>
///A password used to authenticate to a proxy-based firewall.
/// </summary>
[Category("Firewall")]
[Description("A password used to authenticate to a proxy-based firewall.")]
[DisplayName("Firewall Password")]
[DefaultValue("")]
[RefreshProperties(RefreshProperties.All)]
[PasswordPropertyText(true)]
public string FirewallPassword
{
	get
	{
		return PropertyManagerInternal.FirewallPassword;
	}
	set
	{
		PropertyManagerInternal.FirewallPassword = value;
		SetValue("Firewall Password", value);
	}
}
#endregion
#region firewallProperties
/// <summary>
///The TCP port for a proxy-based firewall.
/// </summary>
[Category("Firewall")]
[Description("The TCP port for a proxy-based firewall.")]
[DisplayName("Firewall Port")]
[DefaultValue(0)]
[RefreshProperties(RefreshProperties.All)]
public int FirewallPort
{
	get
	{
		return PropertyManagerInternal.FirewallPort;
	}
	set
	{
		PropertyManagerInternal.FirewallPort = value;
		SetValue("Firewall Port", value);
	}
}
#endregion
#region firewallProperties
/// <summary>
///The name or IP address of a proxy-based firewall.
/// </summary>
[Category("Firewall")]
[Description("The name or IP address of a proxy-based firewall.")]
[DisplayName("Firewall Server")]
[DefaultValue("")]
[RefreshProperties(RefreshProperties.All)]
public string FirewallServer
{
	get
	{
		return PropertyManagerInternal.FirewallServer;
	}
	set
	{
		PropertyManagerInternal.FirewallServer = value;
		SetValue("Firewall Server", value);
	}
}
#endregion
#region firewallProperties
/// <summary>
///The protocol used by a proxy-based firewall.
/// </summary>
[Category("Firewall")]
[Description("The protocol used by a proxy-based firewall.")]
[DisplayName("Firewall Type")]
[DefaultValue("NONE")]
[CandidateValue("NONE,TUNNEL,SOCKS4,SOCKS5")]
[RefreshProperties(RefreshProperties.All)]
[TypeConverter(typeof(System.Data.CData.RSS.RSSConnectionStringBuilderConverter))]
public string FirewallType
{
	get
	{
		return PropertyManagerInternal.FirewallType;
	}
	set
	{
		PropertyManagerInternal.FirewallType = value;
		SetValue("Firewall Type", value);
	}
}
#endregion
#region firewallProperties
/// <summary>
///The user name to use to authenticate with a proxy-based firewall.
/// </summary>
[Category("Firewall")]
[Description("The user name to use to authenticate with a proxy-based firewall.")]
[DisplayName("Firewall User")]
[DefaultValue("")]
[RefreshProperties(RefreshProperties.All)]
public string FirewallUser
{
	get
	{
		return PropertyManagerInternal.FirewallUser;
	}
	set
	{
		PropertyManagerInternal.FirewallUser = value;
		SetValue("Firewall User", value);
	}
}
#endregion
#region authorizationProperties
/// <summary>
///The Format property specifies whether the data is in RSS or ATOM.
/// </summary>
[Category("Feed")]
[Description("The Format property specifies whether the data is in RSS or ATOM.")]
[DisplayName("Format")]
[DefaultValue("RSS")]
[CandidateValue("RSS,ATOM")]
[RefreshProperties(RefreshProperties.All)]
[TypeConverter(typeof(System.Data.CData.RSS.RSSConnectionStringBuilderConverter))]
public string Format
{
	get
	{
		return PropertyManagerInternal.Format;
	}
	set
	{
		PropertyManagerInternal.Format = value;
		SetValue("Format", value);
	}
}
#endregion
#region cachingProperties
/// <summary>
///Indicates the user preference as to when schemas should be generated and saved.
/// </summary>
[Category("SCC_ROMCategorizationReactAPIConnector_41")]
[Description("Indicates the user preference as to when schemas should be generated and saved.")]
[DisplayName("Generate Schema Files")]
[DefaultValue("Never")]
[CandidateValue("Never,OnUse,OnStart,OnCreate")]
[RefreshProperties(RefreshProperties.All)]
[TypeConverter(typeof(System.Data.CData.RSS.RSSConnectionStringBuilderConverter))]
public string GenerateSchemaFiles
{
	get
	{
		return PropertyManagerInternal.GenerateSchemaFiles;
	}
	set
	{
		PropertyManagerInternal.GenerateSchemaFiles = value;
		SetValue("Generate Schema Files", value);
	}
}
#endregion
#region Schema
/// <summary>
///A path to the directory that contains the schema files defining tables, views, and stored procedures.
/// </summary>
[Category("Schema")]
[Description("A path to the directory that contains the schema files defining tables, views, and stored procedures.")]
[DisplayName("Location")]
[DefaultValue("%APPDATA%\\CData\\RSS Data Provider\\Schema")]
[RefreshProperties(RefreshProperties.All)]
[Editor(typeof(FolderSelector),typeof(UITypeEditor))]
public string Location
{
	get
	{
		return PropertyManagerInternal.Location;
	}
	set
	{
		PropertyManagerInternal.Location = value;
		SetValue("Location", value);
	}
}
#endregion
#region loggingProperties
/// <summary>
///A filepath which designates the name and location of the log file.
/// </summary>
[Category("Logging")]
[Description("A filepath which designates the name and location of the log file.")]
[DisplayName("Logfile")]
[DefaultValue("")]
[RefreshProperties(RefreshProperties.All)]
[Editor(typeof(FileSelector),typeof(UITypeEditor))]
public string Logfile
{
	get
	{
		return PropertyManagerInternal.Logfile;
	}
	set
	{
		PropertyManagerInternal.Logfile = value;
		SetValue("Logfile", value);
	}
}
#endregion
#region loggingProperties
/// <summary>
///Core modules to be included in the log file.
/// </summary>
[Category("Logging")]
[Description("Core modules to be included in the log file.")]
[DisplayName("Log Modules")]
[DefaultValue("")]
[RefreshProperties(RefreshProperties.All)]
public string LogModules
{
	get
	{
		return PropertyManagerInternal.LogModules;
	}
	set
	{
		PropertyManagerInternal.LogModules = value;
		SetValue("Log Modules", value);
	}
}
#endregion
#region loggingProperties
/// <summary>
///A string specifying the maximum file count of log files.
/// </summary>
[Category("Logging")]
[Description("A string specifying the maximum file count of log files.")]
[DisplayName("Max Log File Count")]
[DefaultValue(-1)]
[RefreshProperties(RefreshProperties.All)]
public int MaxLogFileCount
{
	get
	{
		return PropertyManagerInternal.MaxLogFileCount;
	}
	set
	{
		PropertyManagerInternal.MaxLogFileCount = value;
		SetValue("Max Log File Count", value);
	}
}
#endregion
#region loggingProperties
/// <summary>
///A string specifying the maximum size in bytes for a log file (for example, 10 MB).
/// </summary>
[Category("Logging")]
[Description("A string specifying the maximum size in bytes for a log file (for example, 10 MB).")]
[DisplayName("Max Log File Size")]
[DefaultValue("100MB")]
[RefreshProperties(RefreshProperties.All)]
public string MaxLogFileSize
{
	get
	{
		return PropertyManagerInternal.MaxLogFileSize;
	}
	set
	{
		PropertyManagerInternal.MaxLogFileSize = value;
		SetValue("Max Log File Size", value);
	}
}
#endregion
#region connectionAdvancedProperties
/// <summary>
///Limits the number of rows returned when no aggregation or GROUP BY is used in the query. This takes precedence over LIMIT clauses.
/// </summary>
[Category("SCC_ROMCategorizationReactAPIConnector_13")]
[Description("Limits the number of rows returned when no aggregation or GROUP BY is used in the query. This takes precedence over LIMIT clauses.")]
[DisplayName("Max Rows")]
[DefaultValue(-1)]
[RefreshProperties(RefreshProperties.All)]
public int MaxRows
{
	get
	{
		return PropertyManagerInternal.MaxRows;
	}
	set
	{
		PropertyManagerInternal.MaxRows = value;
		SetValue("Max Rows", value);
	}
}
#endregion
#region cachingProperties
/// <summary>
///Use offline mode to get the data from the cache instead of the live source.
/// </summary>
[Category("Caching")]
[Description("Use offline mode to get the data from the cache instead of the live source.")]
[DisplayName("Offline")]
[DefaultValue(false)]
[RefreshProperties(RefreshProperties.All)]
public bool Offline
{
	get
	{
		return PropertyManagerInternal.Offline;
	}
	set
	{
		PropertyManagerInternal.Offline = value;
		SetValue("Offline", value);
	}
}
#endregion
#region AdvancedProperties
/// <summary>
///These hidden properties are used only in specific use cases.
/// </summary>
[Category("SCC_ROMCategorizationReactAPIConnector_15")]
[Description("These hidden properties are used only in specific use cases.")]
[DisplayName("Other")]
[DefaultValue("")]
[RefreshProperties(RefreshProperties.All)]
public string Other
{
	get
	{
		return PropertyManagerInternal.Other;
	}
	set
	{
		PropertyManagerInternal.Other = value;
		SetValue("Other", value);
	}
}
#endregion
#region connectionProperties
/// <summary>
///The allowed idle time for a connection before it is closed.
/// </summary>
[Category("SCC_ROMCategorizationReactAPIConnector_6")]
[Description("The allowed idle time for a connection before it is closed.")]
[DisplayName("Pool Idle Timeout")]
[DefaultValue(60)]
[RefreshProperties(RefreshProperties.All)]
public int PoolIdleTimeout
{
	get
	{
		return PropertyManagerInternal.PoolIdleTimeout;
	}
	set
	{
		PropertyManagerInternal.PoolIdleTimeout = value;
		SetValue("Pool Idle Timeout", value);
	}
}
#endregion
#region connectionProperties
/// <summary>
///The maximum connections in the pool.
/// </summary>
[Category("SCC_ROMCategorizationReactAPIConnector_6")]
[Description("The maximum connections in the pool.")]
[DisplayName("Pool Max Size")]
[DefaultValue(100)]
[RefreshProperties(RefreshProperties.All)]
public int PoolMaxSize
{
	get
	{
		return PropertyManagerInternal.PoolMaxSize;
	}
	set
	{
		PropertyManagerInternal.PoolMaxSize = value;
		SetValue("Pool Max Size", value);
	}
}
#endregion
#region connectionProperties
/// <summary>
///The minimum number of connections in the pool.
/// </summary>
[Category("SCC_ROMCategorizationReactAPIConnector_6")]
[Description("The minimum number of connections in the pool.")]
[DisplayName("Pool Min Size")]
[DefaultValue(1)]
[RefreshProperties(RefreshProperties.All)]
public int PoolMinSize
{
	get
	{
		return PropertyManagerInternal.PoolMinSize;
	}
	set
	{
		PropertyManagerInternal.PoolMinSize = value;
		SetValue("Pool Min Size", value);
	}
}
#endregion
#region connectionProperties
/// <summary>
///The max seconds to wait for an available connection.
/// </summary>
[Category("SCC_ROMCategorizationReactAPIConnector_6")]
[Description("The max seconds to wait for an available connection.")]
[DisplayName("Pool Wait Time")]
[DefaultValue(60)]
[RefreshProperties(RefreshProperties.All)]
public int PoolWaitTime
{
	get
	{
		return PropertyManagerInternal.PoolWaitTime;
	}
	set
	{
		PropertyManagerInternal.PoolWaitTime = value;
		SetValue("Pool Wait Time", value);
	}
}
#endregion
#region proxyProperties
/// <summary>
///The authentication type to use to authenticate to the ProxyServer proxy.
/// </summary>
[Category("Proxy")]
[Description("The authentication type to use to authenticate to the ProxyServer proxy.")]
[DisplayName("Proxy Auth Scheme")]
[DefaultValue("BASIC")]
[CandidateValue("BASIC,DIGEST,NONE,NEGOTIATE,NTLM,PROPRIETARY")]
[RefreshProperties(RefreshProperties.All)]
[TypeConverter(typeof(System.Data.CData.RSS.RSSConnectionStringBuilderConverter))]
public string ProxyAuthScheme
{
	get
	{
		return PropertyManagerInternal.ProxyAuthScheme;
	}
	set
	{
		PropertyManagerInternal.ProxyAuthScheme = value;
		SetValue("Proxy Auth Scheme", value);
	}
}
#endregion
#region proxyProperties
/// <summary>
///This indicates whether to use the system proxy settings or not. This takes precedence over other proxy settings, so you'll need to set ProxyAutoDetect to FALSE in order use custom proxy settings.
/// </summary>
[Category("Proxy")]
[Description("This indicates whether to use the system proxy settings or not. This takes precedence over other proxy settings, so you'll need to set ProxyAutoDetect to FALSE in order use custom proxy settings.")]
[DisplayName("Proxy Auto Detect")]
[DefaultValue(true)]
[RefreshProperties(RefreshProperties.All)]
public bool ProxyAutoDetect
{
	get
	{
		return PropertyManagerInternal.ProxyAutoDetect;
	}
	set
	{
		PropertyManagerInternal.ProxyAutoDetect = value;
		SetValue("Proxy Auto Detect", value);
	}
}
#endregion
#region proxyProperties
/// <summary>
///A semicolon separated list of destination hostnames or IPs that are exempt from connecting through the ProxyServer .
/// </summary>
[Category("Proxy")]
[Description("A semicolon separated list of destination hostnames or IPs that are exempt from connecting through the ProxyServer .")]
[DisplayName("Proxy Exceptions")]
[DefaultValue("")]
[RefreshProperties(RefreshProperties.All)]
public string ProxyExceptions
{
	get
	{
		return PropertyManagerInternal.ProxyExceptions;
	}
	set
	{
		PropertyManagerInternal.ProxyExceptions = value;
		SetValue("Proxy Exceptions", value);
	}
}
#endregion
#region proxyProperties
/// <summary>
///A password to be used to authenticate to the ProxyServer proxy.
/// </summary>
[Category("Proxy")]
[Description("A password to be used to authenticate to the ProxyServer proxy.")]
[DisplayName("Proxy Password")]
[DefaultValue("")]
[RefreshProperties(RefreshProperties.All)]
[PasswordPropertyText(true)]
public string ProxyPassword
{
	get
	{
		return PropertyManagerInternal.ProxyPassword;
	}
	set
	{
		PropertyManagerInternal.ProxyPassword = value;
		SetValue("Proxy Password", value);
	}
}
#endregion
#region proxyProperties
/// <summary>
///The TCP port the ProxyServer proxy is running on.
/// </summary>
[Category("Proxy")]
[Description("The TCP port the ProxyServer proxy is running on.")]
[DisplayName("Proxy Port")]
[DefaultValue(80)]
[RefreshProperties(RefreshProperties.All)]
public int ProxyPort
{
	get
	{
		return PropertyManagerInternal.ProxyPort;
	}
	set
	{
		PropertyManagerInternal.ProxyPort = value;
		SetValue("Proxy Port", value);
	}
}
#endregion
#region proxyProperties
/// <summary>
///The hostname or IP address of a proxy to route HTTP traffic through.
/// </summary>
[Category("Proxy")]
[Description("The hostname or IP address of a proxy to route HTTP traffic through.")]
[DisplayName("Proxy Server")]
[DefaultValue("")]
[RefreshProperties(RefreshProperties.All)]
public string ProxyServer
{
	get
	{
		return PropertyManagerInternal.ProxyServer;
	}
	set
	{
		PropertyManagerInternal.ProxyServer = value;
		SetValue("Proxy Server", value);
	}
}
#endregion
#region proxyProperties
/// <summary>
///The SSL type to use when connecting to the ProxyServer proxy.
/// </summary>
[Category("Proxy")]
[Description("The SSL type to use when connecting to the ProxyServer proxy.")]
[DisplayName("Proxy SSL Type")]
[DefaultValue("AUTO")]
[CandidateValue("AUTO,ALWAYS,NEVER,TUNNEL")]
[RefreshProperties(RefreshProperties.All)]
[TypeConverter(typeof(System.Data.CData.RSS.RSSConnectionStringBuilderConverter))]
public string ProxySSLType
{
	get
	{
		return PropertyManagerInternal.ProxySSLType;
	}
	set
	{
		PropertyManagerInternal.ProxySSLType = value;
		SetValue("Proxy SSL Type", value);
	}
}
#endregion
#region proxyProperties
/// <summary>
///A user name to be used to authenticate to the ProxyServer proxy.
/// </summary>
[Category("Proxy")]
[Description("A user name to be used to authenticate to the ProxyServer proxy.")]
[DisplayName("Proxy User")]
[DefaultValue("")]
[RefreshProperties(RefreshProperties.All)]
public string ProxyUser
{
	get
	{
		return PropertyManagerInternal.ProxyUser;
	}
	set
	{
		PropertyManagerInternal.ProxyUser = value;
		SetValue("Proxy User", value);
	}
}
#endregion
#region connectionProperties
/// <summary>
///This property indicates whether or not to include pseudo columns as columns to the table.
/// </summary>
[Category("SCC_ROMCategorizationReactAPIConnector_6")]
[Description("This property indicates whether or not to include pseudo columns as columns to the table.")]
[DisplayName("Pseudo Columns")]
[DefaultValue("")]
[RefreshProperties(RefreshProperties.All)]
public string PseudoColumns
{
	get
	{
		return PropertyManagerInternal.PseudoColumns;
	}
	set
	{
		PropertyManagerInternal.PseudoColumns = value;
		SetValue("Pseudo Columns", value);
	}
}
#endregion
#region AdvancedProperties
/// <summary>
///The runtime key used for licensing.
/// </summary>
[Category("SCC_ROMCategorizationReactAPIConnector_15")]
[Description("The runtime key used for licensing.")]
[DisplayName("RTK")]
[DefaultValue("")]
[RefreshProperties(RefreshProperties.All)]
public string RTK
{
	get
	{
		string v = (string)PropertyManagerInternal.r;
		return v;
	}
	set
	{
		PropertyManagerInternal.r = value;
		SetValue("RTK", value);
	}
}
#endregion
#region sslProperties
/// <summary>
///The certificate to be accepted from the server when connecting using TLS/SSL.
/// </summary>
[Category("SSL")]
[Description("The certificate to be accepted from the server when connecting using TLS/SSL.")]
[DisplayName("SSL Server Cert")]
[DefaultValue("")]
[RefreshProperties(RefreshProperties.All)]
[Editor(typeof(MultilineStringEditor),typeof(UITypeEditor))]
public string SSLServerCert
{
	get
	{
		return PropertyManagerInternal.SSLServerCert;
	}
	set
	{
		PropertyManagerInternal.SSLServerCert = value;
		SetValue("SSL Server Cert", value);
	}
}
#endregion
#region Schema
/// <summary>
///This property restricts the tables reported to a subset of the available tables. For example, Tables=TableA,TableB,TableC.
/// </summary>
[Category("Schema")]
[Description("This property restricts the tables reported to a subset of the available tables. For example, Tables=TableA,TableB,TableC.")]
[DisplayName("Tables")]
[DefaultValue("")]
[RefreshProperties(RefreshProperties.All)]
public string Tables
{
	get
	{
		return PropertyManagerInternal.Tables;
	}
	set
	{
		PropertyManagerInternal.Tables = value;
		SetValue("Tables", value);
	}
}
#endregion
#region connectionProperties
/// <summary>
///The value in seconds until the timeout error is thrown, canceling the operation.
/// </summary>
[Category("SCC_ROMCategorizationReactAPIConnector_6")]
[Description("The value in seconds until the timeout error is thrown, canceling the operation.")]
[DisplayName("Timeout")]
[DefaultValue(60)]
[RefreshProperties(RefreshProperties.All)]
public int Timeout
{
	get
	{
		return PropertyManagerInternal.Timeout;
	}
	set
	{
		PropertyManagerInternal.Timeout = value;
		SetValue("Timeout", value);
	}
}
#endregion
#region authorizationProperties
/// <summary>
///The URI (Uniform Resource Identifier) of the feed.
/// </summary>
[Category("Authentication")]
[Description("The URI (Uniform Resource Identifier) of the feed.")]
[DisplayName("URI")]
[DefaultValue("")]
[RefreshProperties(RefreshProperties.All)]
[Editor(typeof(FileSelector),typeof(UITypeEditor))]
[MyBrowsableAttribute]
public string URI
{
	get
	{
		return PropertyManagerInternal.URI;
	}
	set
	{
		PropertyManagerInternal.URI = value;
		SetValue("URI", value);
	}
}
#endregion
#region connectionProperties
/// <summary>
///This property enables connection pooling.
/// </summary>
[Category("SCC_ROMCategorizationReactAPIConnector_6")]
[Description("This property enables connection pooling.")]
[DisplayName("Use Connection Pooling")]
[DefaultValue(false)]
[RefreshProperties(RefreshProperties.All)]
public bool UseConnectionPooling
{
	get
	{
		return PropertyManagerInternal.UseConnectionPooling;
	}
	set
	{
		PropertyManagerInternal.UseConnectionPooling = value;
		SetValue("Use Connection Pooling", value);
	}
}
#endregion
#region Schema
/// <summary>
///A filepath pointing to the JSON configuration file containing your custom views.
/// </summary>
[Category("SCC_ROMCategorizationReactAPIConnector_3")]
[Description("A filepath pointing to the JSON configuration file containing your custom views.")]
[DisplayName("User Defined Views")]
[DefaultValue("")]
[RefreshProperties(RefreshProperties.All)]
public string UserDefinedViews
{
	get
	{
		return PropertyManagerInternal.UserDefinedViews;
	}
	set
	{
		PropertyManagerInternal.UserDefinedViews = value;
		SetValue("User Defined Views", value);
	}
}
#endregion
#region loggingProperties
/// <summary>
///The verbosity level that determines the amount of detail included in the log file.
/// </summary>
[Category("Logging")]
[Description("The verbosity level that determines the amount of detail included in the log file.")]
[DisplayName("Verbosity")]
[DefaultValue("1")]
[RefreshProperties(RefreshProperties.All)]
public string Verbosity
{
	get
	{
		return PropertyManagerInternal.Verbosity;
	}
	set
	{
		PropertyManagerInternal.Verbosity = value;
		SetValue("Verbosity", value);
	}
}
#endregion
#region Schema
/// <summary>
///Restricts the views reported to a subset of the available tables. For example, Views=ViewA,ViewB,ViewC.
/// </summary>
[Category("Schema")]
[Description("Restricts the views reported to a subset of the available tables. For example, Views=ViewA,ViewB,ViewC.")]
[DisplayName("Views")]
[DefaultValue("")]
[RefreshProperties(RefreshProperties.All)]
public string Views
{
	get
	{
		return PropertyManagerInternal.Views;
	}
	set
	{
		PropertyManagerInternal.Views = value;
		SetValue("Views", value);
	}
}
#endregion
#endregion

	#region Indexer
	/// <summary>
	/// Unknown keys throw an ArgumentException rather than returning null. This applies to both get
	/// and set.
	/// </summary>
	public override object this[string key]
	{
		get
		{
			object value = null;
			object ret;
			// A known keyword whose value is unset still succeeds here and yields null.
			if (TryGetValue(key, out value))
			{
				ret = value;
			}
			else 
			{
				throw InvalidKeyword(key);
			}
			return ret;
		}
		set
		{
			if (!TrySetValue(key, value)) 
			{
				throw InvalidKeyword(key);
			}
		}
	}
	/// <summary>
	/// This resets the manager and drops every stored pair and undocumented value. The cached
	/// keyword list stays, because it does not depend on values.
	/// </summary>
	public override void Clear()
	{
		base.Clear();
		PropertyManagerInternal.SetDefaults();
		_undocumentedProperties = null;
	}
	
	public override ICollection Keys 
	{
		get 
		{
			// The keyword list is fetched from the manager once per instance and exposed
			// read-only. Callers that cast it cannot add keywords.
			if (_validKeyWords == null) 
			{
				List<string> validKeyWordList = PropertyManagerInternal.GetPropertyNames();
				_validKeyWords = new ReadOnlyCollection<string>(validKeyWordList.ToArray());
			}
			return _validKeyWords;
		}
	}
	
	public override bool Remove(string key)
	{ 
		bool ret;
		// Both removals must succeed for the result to be true. If base.Remove returns false, the
		// manager's ResetProperty is never called because of short-circuit evaluation.
		if (base.Remove(key) && PropertyManagerInternal.ResetProperty(key))
		{
			ret = true;
		}
		else 
		{
			ret = false;
		}
		return ret;
	}

	public override bool ContainsKey(string keyword)
	{
		bool ret;
		// The manager is asked first. Only keywords it does not recognise fall back to the base
		// dictionary.
		if (PropertyManagerInternal.HasProperty(keyword)) 
		{
			ret = true;
		}
		else
		{
			ret = base.ContainsKey(keyword);
		}
		return ret;
	}
	/// <summary>
	/// This reads the value of a CDataApp entry. For example, "URI=x;CDataApp=Foo;Tables=t" yields
	/// "Foo". The match is case-sensitive. The character after the keyword must be a space or '=',
	/// so "CDataAppX=1" is ignored.
	/// </summary>
	private static String GetPlatform(string connString)
	{
		string platform = "ado";

		int startindex = connString.IndexOf("CDataApp");

		int length = "CDataApp".Length;

		// The bounds check keeps the index after the keyword inside the string, so a string ending
		// in "CDataApp" falls back to "ado".
		if (startindex > -1 && startindex + length < connString.Length && (connString[startindex + length] == ' ' || connString[startindex + length] == '='))
		{
			// The entry ends at the next ';' or at the end of the string.
			int endindex = connString.IndexOf(";", startindex);

			string appValue = string.Empty;

			if (endindex > -1)
			{
				appValue = connString.Substring(startindex, endindex - startindex);
			}
			else
			{
				appValue = connString.Substring(startindex);
			}

			// The value is everything after the first '=' and is not trimmed. For "CDataApp =
			// Foo", appValue is "CDataApp = Foo", '=' is at offset 9, and the result is " Foo". An
			// '=' with nothing after it keeps "ado".
			int valueOffset = appValue.IndexOf("=");

			if (valueOffset > -1 && valueOffset + 1 < appValue.Length)
			{
				platform = appValue.Substring(valueOffset + 1);
			}
		}

		return platform;
	}
	#endregion
	
	#region Exception
	/// <summary>
	/// The exception is returned rather than thrown, so each caller throws it and the stack trace
	/// points at that caller.
	/// </summary>
	private Exception InvalidKeyword(string keyword)
	{
		string exceptionMessage = EngineErrors.Format("Keyword not supported: '{0}'", new object[] { keyword });
		return new ArgumentException(exceptionMessage);
	}
	#endregion
	
	#region SetValue
	/// <summary>
	/// The base dictionary holds strings only. Null stays null, and other values go through
	/// Convert.ToString with the current culture, unlike the invariant formatting used by the
	/// ConnectionString getter.
	/// </summary>
	private void SetValue(string key, object value)
	{
		base[key] = (value == null ? (string)null : Convert.ToString(value));
	}
	#endregion

	#region int Getter
	public override bool TryGetValue(string key, out object value)
	{
		// Keys are matched with all whitespace removed and in lowercase. For example, "Auth
		// Scheme" and "AUTHSCHEME" both become "authscheme". This is why the undocumented list
		// holds only lowercase names without spaces.
		key = regex.Replace(key, string.Empty).ToLowerInvariant();
		value = null;
		bool ret;
		// Documented keywords are resolved by the manager before the undocumented list is
		// consulted.
		if (PropertyManagerInternal.TryGetProperty(key, out value))
		{
			ret = true;
		}
		else if (ProviderUndocumentedPropertyList.Contains(key))
		{
			// A listed undocumented key counts as found even if it was never set. In that case the
			// value is null.
			if (UndocumentedProperties.ContainsKey(key))
			{
				value = UndocumentedProperties[key];
			}
			else
			{
				value = null;
			}
			ret = true;
		}
		//each provider should add a proprietary connection string as follows with the appropriate provider specific prefix
		else if (key.StartsWith("_persist_"))
		{
			// Any key with the _persist_ prefix is accepted and recorded in the undocumented
			// dictionary.
			UndocumentedProperties[key] = Convert.ToString(value);
			ret = true;
		}
		//in base bcl connection string implementation, ignore non exist properties
		else
		{
			// Returning false lets the indexer raise the keyword-not-supported error.
			ret = false;
		}
		return ret;
	}
	#endregion

	#region internalProperty
	/// <summary>
	/// The dictionary is created lazily. It is recreated after Clear, which sets the field to null.
	/// </summary>
	internal Dictionary<string, string> UndocumentedProperties
	{
		get
		{
			if (_undocumentedProperties == null)
			{
				_undocumentedProperties = new Dictionary<string, string>();
			}
			return _undocumentedProperties;
		}
	}

	/// <summary>
	/// Each instance gets its own list, so changes to one builder's list never reach another
	/// builder.
	/// </summary>
	private List<string> ProviderUndocumentedPropertyList
	{
		get
		{
			if (_providerUndocumentedPropertyList == null)
			{
				_providerUndocumentedPropertyList = GetDefaultUndocumentedPropertyList();
			}
			return _providerUndocumentedPropertyList;
		}
	}
	#endregion

	private static List<String> GetDefaultUndocumentedPropertyList()
	{
		// Entries must stay lowercase and free of whitespace, because lookups normalize the key
		// that way before calling Contains. An entry with a capital letter or a space could never
		// be matched.
		string[] array = new string[130]
		{
			"allowloadlocalinfile",
			"allowlocalinfile",
			"allownormalizebitasbool",
			"allowreadonlycolumnsinupdate",
			"appendzerosuffixtodecimal",
			"booleanasbit",
			"booleancolumnsize",
			"cachecommandtimeout",
			"cachedbhaspoolingenabled",
			"cacheoptions",
			"cacheschema",
			"cachestatusconnection",
			"cachestatusprovider",
			"cachetransactionsize",
			"cdataapp",
			"charset",
			"checkpromptmode",
			"class",
			"clientculture",
			"connecttimeout",
			"contentbidiformatstr",
			"convertdatetimetogmt",
			"culture",
			"customizeddefaultcatalogname",
			"customizeddefaultschemaname",
			"customizedlog",
			"database",
			"datestringformat",
			"datetimestringformat",
			"dbtable",
			"defaultbinarysize",
			"defaultcolumnsize",
			"defaultdecimalprecision",
			"defaultdecimalscale",
			"defaultlongvarcharcolumnsize",
			"defaulttimestampscale",
			"disabletelemetry",
			"driver",
			"driverconfigonly",
			"emptydatevalue",
			"enabledscripttypes",
			"enableexecspschemaonlyquery",
			"enableloosecriteriaevaluation",
			"enablemultipesyncs",
			"enablepowerbicriteriamodifier",
			"encalgo",
			"enciv",
			"enckey",
			"enckeylen",
			"excludeembeddedschemas",
			"executestoredprocforschema",
			"fetchsize",
			"hideconnectionstringinlog",
			"hidecustomerdatainexceptions",
			"hideproperties",
			"identifierquotestring",
			"ignorecontenttype",
			"ignoretypeerrors",
			"ignoretypes",
			"includesynonyms",
			"invariantdecimalstring",
			"jar",
			"javatruststorepassword",
			"javatruststorepath",
			"javatruststoreprovider",
			"javatruststoretype",
			"jdbcdriverclassname",
			"jdbcurl",
			"logprefix",
			"maxbinarysize",
			"maxkeycolumnsize",
			"maxprecision",
			"maxthreads",
			"metadatabidiformatstr",
			"minimumdatetime",
			"oauthencryptkey",
			"odadriverclass",
			"odajndiname",
			"odapassword",
			"odapropertyconfigid",
			"odaurl",
			"odauser",
			"oemkey",
			"password",
			"pli",
			"preferreddateformats",
			"preferredtimeformats",
			"preloaddatalocation",
			"prompt",
			"providerpermissions",
			"pwd",
			"query",
			"querycache",
			"readonly",
			"remarksreporting",
			"replaceinvaliddateswithnull",
			"replaceinvalidtypeswithnull",
			"replicateignoredeletederrors",
			"replicateinterval",
			"replicatestartdate",
			"reportmetadataexceptions",
			"returncatalog",
			"returnschema",
			"returnviewsastables",
			"schemacacheduration",
			"selectmethod",
			"setbigstringtryclob",
			"sqldbmsname",
			"sslcert",
			"supportaccesslinkedmode",
			"supportenhancedsql",
			"supportnativedatatype",
			"supportscatalogsintabledefinitions",
			"supportsschemasintabledefinitions",
			"testpooledconnection",
			"throwskeynotfound",
			"timestringformat",
			"transactionasbatch",
			"uid",
			"url",
			"usecacheinaccesslinkedmode",
			"usecolumnlabelascolumnname",
			"useinternalsecurityapi",
			"useplatformsslvalidator",
			"user",
			"useragent",
			"username",
			"userviewsschemaname",
			"validatestoredprocedureparameters",
			"webservertimeout"
		};
		return new List<string>(array);
	}
	
	#region SetterHelpers
	/// <summary>
	/// Attempts to set this instance to contain the value specified by key.
	/// </summary>
	/// <param name="key">The key associated with the value to set.</param>
	/// <param name="value">The value of the key-based item to be set.</param>
	private bool TrySetValue(string key, object value)
	{
		// The key is normalized in the same way as in TryGetValue, so reads and writes agree on
		// which entry a spelling refers to.
		key = regex.Replace(key, string.Empty).ToLowerInvariant();

		bool ret;

		// Once the manager accepts the value, the base dictionary is updated under the manager's
		// normalized name rather than under the spelling the caller used. This keeps a single base
		// entry per keyword.
		if (PropertyManagerInternal.TrySetProperty(key, value))
		{
			string normalizedPropertyName = PropertyManagerInternal.GetDisplayName(key);

			// When EngineUtil.IsEmpty holds for the normalized name, failure is reported and the base
			// dictionary is left unchanged, even though TrySetProperty has already accepted the value.
			if (EngineUtil.IsEmpty(normalizedPropertyName))
			{
				ret = false;
			}
			else
			{
				SetValue(normalizedPropertyName, value);
				ret = true;
			}
		}
		//currently the purpose of this block is to distinguish properties with non-standard keyname
		else if (ProviderUndocumentedPropertyList.Contains(key))
		{
			// An existing entry is overwritten, so setting the same undocumented key twice keeps
			// only the last value, stored as a string.
			if (UndocumentedProperties.ContainsKey(key))
			{
				UndocumentedProperties[key] = Convert.ToString(value);
			}
			else
			{
				UndocumentedProperties.Add(key, Convert.ToString(value));
			}
			ret = true;
		} 
		else
		{
			ret = false;
		}
		return ret;
	}
	#endregion
}
}
