// VVF: the property manager of the default platform "ado", holding all of the builder's properties.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.CData.RSS;
using System.Reflection;

namespace rro230o {
	sealed class VVF : VVE {
		/// <summary>
		/// Pairs of a VVE field and the builder property it holds, in the builder's order.
		/// </summary>
		private static readonly string[] fieldsAndProperties = {
			"K", "AuthScheme", "q", "AuthToken", "O", "AutoCache", "E", "BatchSize", "U", "BrowsableSchemas",
			"p", "CacheConnection", "d", "CacheLocation", "g", "CacheMetadata", "glx", "CacheProvider", "gly", "CacheTolerance",
			"L", "ConnectionLifeTime", "i", "FirewallPassword", "a", "FirewallPort", "glz", "FirewallServer", "y", "FirewallType",
			"x", "FirewallUser", "f", "Format", "c", "GenerateSchemaFiles", "T", "Location", "m", "Logfile",
			"J", "LogModules", "I", "MaxLogFileCount", "N", "MaxLogFileSize", "gma", "MaxRows", "t", "Offline",
			"V", "Other", "j", "PoolIdleTimeout", "gmb", "PoolMaxSize", "gmc", "PoolMinSize", "M", "PoolWaitTime",
			"B", "ProxyAuthScheme", "u", "ProxyAutoDetect", "gmd", "ProxyExceptions", "gme", "ProxyPassword", "G", "ProxyPort",
			"h", "ProxyServer", "S", "ProxySSLType", "w", "ProxyUser", "o", "PseudoColumns", "r", "RTK",
			"Z", "SSLServerCert", "qK", "Tables", "gmf", "Timeout", "qq", "URI", "gmg", "UseConnectionPooling",
			"qU", "UserDefinedViews", "qp", "Verbosity", "qd", "Views" };

		private sealed class Property {
			public FieldInfo Field;
			public string Name, DisplayName;
			public object Default;
		}

		private static readonly List<Property> properties = new List<Property>();
		private static readonly Dictionary<string, Property> byName = new Dictionary<string, Property>(StringComparer.OrdinalIgnoreCase);

		static VVF() {
			for (int n = 0; n < fieldsAndProperties.Length; n += 2) {
				PropertyInfo info = typeof(RSSConnectionStringBuilder).GetProperty(fieldsAndProperties[n + 1]);
				Property property = new Property();
				property.Field = typeof(VVE).GetField(fieldsAndProperties[n]);
				property.Name = info.Name;
				property.DisplayName = ((DisplayNameAttribute)Attribute.GetCustomAttribute(info, typeof(DisplayNameAttribute))).DisplayName;
				property.Default = ((DefaultValueAttribute)Attribute.GetCustomAttribute(info, typeof(DefaultValueAttribute))).Value;
				properties.Add(property);
				byName[property.Name] = property;
				byName[property.DisplayName] = property;
			}
		}

		private static Property Find(string name) {
			Property property;
			return name != null && byName.TryGetValue(name, out property) ? property : null;
		}

		public override void zx() {
			foreach (Property property in properties) property.Field.SetValue(this, property.Default);
		}

		public override bool zh(string propertyName) {
			Property property = Find(propertyName);
			if (property == null) return false;
			property.Field.SetValue(this, property.Default);
			return true;
		}

		public override List<string> zb() {
			return properties.ConvertAll(property => property.DisplayName);
		}

		public override bool zm(string propertyName) { return Find(propertyName) != null; }

		public override bool tV(string propertyName, out object value) {
			Property property = Find(propertyName);
			value = property == null ? null : property.Field.GetValue(this);
			return property != null;
		}

		public override bool tr(string propertyName, object value) {
			Property property = Find(propertyName);
			if (property == null) return false;
			Type type = property.Field.FieldType;
			if (type == typeof(int)) property.Field.SetValue(this, Convert.ToInt32(value));
			else if (type == typeof(bool)) property.Field.SetValue(this, Convert.ToBoolean(value));
			else property.Field.SetValue(this, Convert.ToString(value));
			return true;
		}

		public override string zt(string qualifier) {
			Property property = Find(qualifier);
			return property == null ? "" : property.DisplayName;
		}

		public override void zO(pma values) {
			foreach (Property property in properties) {
				if (!values.ContainsKey(YW.hd(property.Name))) {
					object value = property.Field.GetValue(this);
					values.aw(YW.hz(property.Name), value == null ? null : value.ToString());
				}
			}
		}
	}
}
