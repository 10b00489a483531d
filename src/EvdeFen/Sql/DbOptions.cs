// Engine option types: DbOptions, DbOptionBuilder (option store) and DataAccessOptions.
using System.Collections.Generic;

namespace EvdeFen.Sql {
	public enum DbOptions { NormalizationOptions, ColumnOrder, CaseSensitivity }

	public enum DataAccessOptions { None, EnhancedQuery }

	public class DbOptionBuilder {
		private readonly Dictionary<DbOptions, object> options = new Dictionary<DbOptions, object>();

		public DbOptionBuilder Config(DbOptions option, object value) {
			options[option] = value;
			return this;
		}

		// The configured value, or null when the option was never set.
		public object GetOption(DbOptions option) {
			object value;
			return options.TryGetValue(option, out value) ? value : null;
		}
	}
}
