// TlD: the top of the data-access chain: a query returns at most the connection's Max Rows rows.
using System.Collections.Generic;
using EvdeFen.Sql;

namespace rro230o {
	class TlD : TbV {
		public TlD(IDataConnection connection, IDataAccess inner) : base(connection, inner) { }

		/// <summary>Max Rows becomes the query's LIMIT when it has none or a larger one, so it also goes down to the feed when it can.</summary>
		public override IEnumerable<object[]> Execute(SqlStatement statement, IDictionary<string, object> parameters, out ColumnInfo[] columns) {
			SqlSelectStatement select = statement as SqlSelectStatement;
			int maxRows = connection.Builder.MaxRows;
			if (select != null && maxRows > 0 && (select.GetLimit() < 0 || select.GetLimit() > maxRows)) select.SetLimit(maxRows);
			return inner.Execute(statement, parameters, out columns);
		}
	}
}
