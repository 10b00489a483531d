// AdoPropertyManager: the property manager of the default platform "ado", holding all of the builder's properties.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.CData.RSS;
using System.Reflection;

namespace rro230o {
	/// <summary>
	/// The property values live in fields inherited from PlatformPropertyManager. This class
	/// reaches them by reflection through the name pairs below.
	/// </summary>
	sealed class AdoPropertyManager : PlatformPropertyManager {
		/// <summary>
		/// Pairs of a PlatformPropertyManager field and the builder property it holds, in the builder's order.
		/// </summary>
		private static readonly string[] fieldsAndProperties = {
			"AuthScheme", "AuthScheme", "AuthToken", "AuthToken", "AutoCache", "AutoCache", "BatchSize", "BatchSize", "BrowsableSchemas", "BrowsableSchemas",
			"CacheConnection", "CacheConnection", "CacheLocation", "CacheLocation", "CacheMetadata", "CacheMetadata", "CacheProvider", "CacheProvider", "CacheTolerance", "CacheTolerance",
			"ConnectionLifeTime", "ConnectionLifeTime", "FirewallPassword", "FirewallPassword", "FirewallPort", "FirewallPort", "FirewallServer", "FirewallServer", "FirewallType", "FirewallType",
			"FirewallUser", "FirewallUser", "Format", "Format", "GenerateSchemaFiles", "GenerateSchemaFiles", "Location", "Location", "Logfile", "Logfile",
			"LogModules", "LogModules", "MaxLogFileCount", "MaxLogFileCount", "MaxLogFileSize", "MaxLogFileSize", "MaxRows", "MaxRows", "Offline", "Offline",
			"Other", "Other", "PoolIdleTimeout", "PoolIdleTimeout", "PoolMaxSize", "PoolMaxSize", "PoolMinSize", "PoolMinSize", "PoolWaitTime", "PoolWaitTime",
			"ProxyAuthScheme", "ProxyAuthScheme", "ProxyAutoDetect", "ProxyAutoDetect", "ProxyExceptions", "ProxyExceptions", "ProxyPassword", "ProxyPassword", "ProxyPort", "ProxyPort",
			"ProxyServer", "ProxyServer", "ProxySSLType", "ProxySSLType", "ProxyUser", "ProxyUser", "PseudoColumns", "PseudoColumns", "r", "RTK",
			"SSLServerCert", "SSLServerCert", "Tables", "Tables", "Timeout", "Timeout", "URI", "URI", "UseConnectionPooling", "UseConnectionPooling",
			"UserDefinedViews", "UserDefinedViews", "Verbosity", "Verbosity", "Views", "Views" };

		/// <summary>
		/// Ties one inherited field to its builder property's name, display name and default value.
		/// </summary>
		private sealed class Property {
			public FieldInfo Field;
			public string Name, DisplayName;
			public object Default;
		}

		/// <summary>
		/// properties keeps the declared order, which SetDefaults, GetPropertyNames and
		/// AddMissingValues follow.
		/// </summary>
		private static readonly List<Property> properties = new List<Property>();
		/// <summary>
		/// Indexes each property under both its builder name and its display name, ignoring case,
		/// so either form finds it.
		/// </summary>
		private static readonly Dictionary<string, Property> byName = new Dictionary<string, Property>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Walks the list two entries at a time: entry n names the field and entry n+1 the builder
		/// property, so "r", "RTK" binds field r to property RTK. Every listed property must exist
		/// on the builder and carry DisplayName and DefaultValue attributes, or the type
		/// initializer throws.
		/// </summary>
		static AdoPropertyManager() {
			for (int n = 0; n < fieldsAndProperties.Length; n += 2) {
				PropertyInfo info = typeof(RSSConnectionStringBuilder).GetProperty(fieldsAndProperties[n + 1]);
				Property property = new Property();
				property.Field = typeof(PlatformPropertyManager).GetField(fieldsAndProperties[n]);
				property.Name = info.Name;
				property.DisplayName = ((DisplayNameAttribute)Attribute.GetCustomAttribute(info, typeof(DisplayNameAttribute))).DisplayName;
				property.Default = ((DefaultValueAttribute)Attribute.GetCustomAttribute(info, typeof(DefaultValueAttribute))).Value;
				properties.Add(property);
				// When the display name equals the name, the same key is simply written twice.
				byName[property.Name] = property;
				byName[property.DisplayName] = property;
			}
		}

		private static Property Find(string name) {
			Property property;
			// A null name returns null instead of reaching the dictionary, which rejects null
			// keys.
			return name != null && byName.TryGetValue(name, out property) ? property : null;
		}

		public override void SetDefaults() {
			// Assigns each field the value from its property's DefaultValue attribute.
			foreach (Property property in properties) property.Field.SetValue(this, property.Default);
		}

		public override bool ResetProperty(string propertyName) {
			Property property = Find(propertyName);
			if (property == null) return false;
			property.Field.SetValue(this, property.Default);
			return true;
		}

		public override List<string> GetPropertyNames() {
			// Returns display names, not builder names, in the declared order.
			return properties.ConvertAll(property => property.DisplayName);
		}

		public override bool HasProperty(string propertyName) { return Find(propertyName) != null; }

		public override bool TryGetProperty(string propertyName, out object value) {
			Property property = Find(propertyName);
			value = property == null ? null : property.Field.GetValue(this);
			return property != null;
		}

		public override bool TrySetProperty(string propertyName, object value) {
			Property property = Find(propertyName);
			if (property == null) return false;
			// The value is converted by field type: "30" into an int field becomes 30, and "true"
			// into a bool field becomes true. Text that cannot convert throws rather than
			// returning false.
			Type type = property.Field.FieldType;
			if (type == typeof(int)) property.Field.SetValue(this, Convert.ToInt32(value));
			else if (type == typeof(bool)) property.Field.SetValue(this, Convert.ToBoolean(value));
			else property.Field.SetValue(this, Convert.ToString(value));
			return true;
		}

		public override string GetDisplayName(string qualifier) {
			Property property = Find(qualifier);
			// An unknown or null name gives an empty string.
			return property == null ? "" : property.DisplayName;
		}

		public override void AddMissingValues(OrderedMap values) {
			foreach (Property property in properties) {
				// Only properties whose lookup key is absent are added, so values already present
				// are never overwritten. A null field value is stored as null.
				if (!values.ContainsKey(EngineUtil.LookupKey(property.Name))) {
					object value = property.Field.GetValue(this);
					values.Put(EngineUtil.LookupKey(property.Name), value == null ? null : value.ToString());
				}
			}
		}
	}
}
