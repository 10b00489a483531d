// The FROM and naming modifiers: SubQueryAliasModifier/TableExpressionNameModifier (names for table expressions), TableExpressionMergeModifier (a simple table expression merged into its query), ResolveTableAliasModifier (table aliases resolved), UniqueAliasModifier (unique aliases).
using System;
using System.Collections.Generic;
using System.Linq;
using EvdeFen.Sql;

namespace rro230o {
	/// <summary>Gives each sub-query in FROM without an alias one (T1, T2, ..) no other table of the statement uses.</summary>
	class SubQueryAliasModifier : StatementModifier {
		public SubQueryAliasModifier(StatementModifier inner, IList<Exception> errors) : base(inner, errors) { }

		protected override void ModifyStatement(SqlStatement statement, IDataMetadata metadata) {
			List<string> used = Nested(statement).SelectMany(s => Leaves(s.GetTable())).Select(Name).Where(n => n != null).ToList();
			foreach (SqlTable t in Leaves(statement.GetTable()).Where(x => x.GetQuery() != null && EngineUtil.IsEmpty(x.GetAlias()))) {
				int n = 1;
				while (used.Any(u => EngineUtil.EqualsIgnoreCase(u, "T" + n))) n++;
				t.SetAlias("T" + n);
				used.Add("T" + n);
			}
		}
	}

	/// <summary>Names a table expression and the columns of its query that have no name of their own.</summary>
	class TableExpressionNameModifier : SubQueryAliasModifier {
		public TableExpressionNameModifier(StatementModifier inner, IList<Exception> errors) : base(inner, errors) { }

		protected override void ModifyStatement(SqlStatement statement, IDataMetadata metadata) {
			base.ModifyStatement(statement, metadata);
			foreach (SqlTable t in Leaves(statement.GetTable()).Where(x => x.GetQuery() != null)) {
				SqlCollection<SqlColumn> columns = t.GetQuery().GetColumns();
				if (columns.Any(c => c is SqlWildcardColumn)) continue;
				for (int index = 0; index < columns.Size(); index++)
					if (EngineUtil.IsEmpty(columns.Get(index).GetAlias()) && Ref(columns.Get(index)) == null) columns.Get(index).SetAlias(Label(columns.Get(index), index + 1));
			}
		}
	}

	/// <summary>
	/// Merges a query whose only FROM item is a plain query of one table (no grouping, DISTINCT, sorting, limits or
	/// window functions) into it: its columns read the inner expressions, and the WHERE conditions are joined.
	/// </summary>
	class TableExpressionMergeModifier : StatementModifier {
		public TableExpressionMergeModifier(StatementModifier inner, IList<Exception> errors) : base(inner, errors) { }

		private static bool Positional(SqlExpression e) {
			SqlFormulaColumn f = e as SqlFormulaColumn;
			return f != null && (f.GetOverClause() != null || f.GetFunctionName().StartsWith("_", StringComparison.Ordinal));
		}

		protected override void ModifyStatement(SqlStatement statement, IDataMetadata metadata) {
			SqlSelectStatement q = statement as SqlSelectStatement;
			SqlTable t = q == null ? null : q.GetTable();
			SqlSelectStatement d = t == null || t is SqlJoin ? null : t.GetQuery();
			if (d == null || d.GetTable() == null || !d.GetTable().IsSourceTable() || d.IsDistinct() || d.GetLimit() >= 0 || d.GetOffset() >= 0
				|| d.GetGroupBy().Size() > 0 || d.GetHaving() != null || d.GetOrderBy().Size() > 0 || Clauses(q).Any(HasSubQuery)
				|| d.GetColumns().Any(c => c is SqlWildcardColumn || HasAggregate(c) || HasSubQuery(c) || Any(c, Positional))) return;
			List<string> labels = Labels(d, metadata), aliases = q.GetColumns().Select(c => c.GetAlias()).Where(a => a != null).ToList();
			string name = Name(t);
			bool ok = true, grouping = false;
			Func<SqlExpression, SqlExpression> swap = x => {
				SqlGeneralColumn r = Ref(x);
				if (r == null) return x;
				int at = labels.FindIndex(l => EngineUtil.EqualsIgnoreCase(l, r.GetColumnName()));
				if (r.GetTable() == null && at < 0 && grouping && aliases.Any(a => EngineUtil.EqualsIgnoreCase(a, r.GetColumnName())) && IsSource(d, r.GetColumnName(), metadata) == false) return x;
				if ((r.GetTable() != null && !EngineUtil.EqualsIgnoreCase(Name(r.GetTable()), name)) || at < 0 || labels.FindLastIndex(l => EngineUtil.EqualsIgnoreCase(l, r.GetColumnName())) != at) ok = false;
				return ok ? Copy(d.GetColumns().Get(at)) : x;
			};
			SqlCollection<SqlColumn> columns = new SqlCollection<SqlColumn>();
			foreach (SqlColumn c in q.GetColumns()) {
				if (c is SqlWildcardColumn) {
					if (c.GetTable() != null && !EngineUtil.EqualsIgnoreCase(Name(c.GetTable()), name)) return;
					for (int index = 0; index < labels.Count; index++) columns.Add(Named(Copy(d.GetColumns().Get(index)), null, labels[index], columns.Size() + 1));
				} else columns.Add(Named(Map(c, swap), c.GetAlias(), Label(c, columns.Size() + 1), columns.Size() + 1));
			}
			SqlExpression where = Map(q.GetCriteria(), swap), having = Map(q.GetHaving(), swap);
			grouping = true;
			SqlCollection<SqlExpression> group = new SqlCollection<SqlExpression>(q.GetGroupBy().Select(e => Map(e, swap)));
			SqlCollection<SqlOrderSpec> order = new SqlCollection<SqlOrderSpec>(q.GetOrderBy().Select(o => new SqlOrderSpec(Map(o.GetExpression(), swap), o.IsDescending())));
			if (!ok) return;
			q.SetColumns(columns);
			q.SetCriteria(And(Conjuncts(d.GetCriteria()).Concat(Conjuncts(where))));
			q.SetGroupBy(group);
			q.SetHaving(having);
			q.SetOrderBy(order);
			q.SetTable(d.GetTable());
		}

		/// <summary>The merged column keeps the name it had: its alias, else the label it had, when it would now read otherwise.</summary>
		private static SqlColumn Named(SqlExpression e, string alias, string label, int position) {
			SqlColumn c = AsColumn(e, alias);
			if (alias == null && Label(c, position) != label) c.SetAlias(label);
			return c;
		}
	}

	/// <summary>Resolves columns to the FROM items: an unqualified column that exactly one FROM item has is qualified by its alias or name.</summary>
	class ResolveTableAliasModifier : StatementModifier {
		public ResolveTableAliasModifier(StatementModifier inner, IList<Exception> errors) : base(inner, errors) { }

		protected override void ModifyStatement(SqlStatement statement, IDataMetadata metadata) {
			SqlSelectStatement q = statement as SqlSelectStatement;
			if (q == null || q.GetTable() == null) return;
			Func<SqlExpression, SqlExpression> resolve = x => {
				SqlGeneralColumn r = Ref(x);
				SqlTable owner = r == null || r.GetTable() != null ? null : Owner(q, r, metadata);
				if (owner == null || EngineUtil.IsEmpty(Name(owner))) return x;
				SqlTable qualifier = EngineUtil.IsEmpty(owner.GetAlias()) ? new SqlTable(owner.GetCatalog(), owner.GetSchema(), owner.GetName(), null) : new SqlTable(owner.GetAlias());
				return new SqlGeneralColumn(qualifier, r.GetColumnName(), null, null);
			};
			MapColumns(q, resolve);
			q.SetCriteria(Map(q.GetCriteria(), resolve));
			MapGroupBy(q, resolve);
			q.SetTable(MapJoins(q.GetTable(), resolve));
		}
	}

	/// <summary>
	/// Makes the names of a query unique: a later output column whose name repeats an earlier one gets the name with the
	/// first free number, and so does a later FROM table whose name repeats one.
	/// </summary>
	class UniqueAliasModifier : StatementModifier {
		public UniqueAliasModifier(StatementModifier inner, IList<Exception> errors) : base(inner, errors) { }

		protected override void ModifyStatement(SqlStatement statement, IDataMetadata metadata) {
			SqlSelectStatement q = statement as SqlSelectStatement;
			if (q == null) return;
			List<SqlTable> leaves = Leaves(q.GetTable());
			Unique(leaves.Select(Name).ToList(), (index, name) => leaves[index].SetAlias(name));
			SqlCollection<SqlColumn> columns = q.GetColumns();
			if (columns.Any(c => c is SqlWildcardColumn)) return;
			Unique(columns.Select((c, index) => Label(c, index + 1)).ToList(), (index, name) => columns.Get(index).SetAlias(name));
		}

		private static void Unique(List<string> names, Action<int, string> rename) {
			for (int index = 1; index < names.Count; index++) {
				string name = names[index];
				if (EngineUtil.IsEmpty(name) || !names.Take(index).Any(n => EngineUtil.EqualsIgnoreCase(n, name))) continue;
				int n = 1;
				while (names.Any(x => EngineUtil.EqualsIgnoreCase(x, name + n))) n++;
				names[index] = name + n;
				rename(index, name + n);
			}
		}
	}
}
