// PlatformPropertyManager: the connection-property manager of a platform; one field per builder property, and the factory ForPlatform.
using System;
using System.Collections.Generic;

namespace rro230o {
	abstract class PlatformPropertyManager {
		public string AuthScheme, AuthToken, BrowsableSchemas, CacheConnection, CacheLocation, CacheProvider, FirewallPassword, FirewallServer, FirewallType, FirewallUser, Format, GenerateSchemaFiles, Location, Logfile, LogModules, MaxLogFileSize, Other, ProxyAuthScheme, ProxyExceptions, ProxyPassword, ProxyServer, ProxySSLType, ProxyUser, PseudoColumns, r, SSLServerCert, Tables, URI, UserDefinedViews, Verbosity, Views;
		public int BatchSize, CacheTolerance, ConnectionLifeTime, FirewallPort, MaxLogFileCount, MaxRows, PoolIdleTimeout, PoolMaxSize, PoolMinSize, PoolWaitTime, ProxyPort, Timeout;
		public bool AutoCache, CacheMetadata, Offline, ProxyAutoDetect, UseConnectionPooling;

		/// <summary>
		/// The manager of a platform: the default platform "ado" knows every property the builder
		/// declares; any other platform gets the reduced manager ReducedPropertyManager.
		/// </summary>
		public static PlatformPropertyManager ForPlatform(string platform) {
			return string.Equals(platform, "ado", StringComparison.OrdinalIgnoreCase) ? (PlatformPropertyManager)new AdoPropertyManager() : new ReducedPropertyManager();
		}

		public abstract void SetDefaults();
		public abstract bool ResetProperty(string propertyName);
		public abstract List<string> GetPropertyNames();
		public abstract bool HasProperty(string propertyName);
		public abstract bool TryGetProperty(string propertyName, out object value);
		public abstract bool TrySetProperty(string propertyName, object value);
		public abstract string GetDisplayName(string qualifier);
		public abstract void AddMissingValues(OrderedMap properties);
	}
}
