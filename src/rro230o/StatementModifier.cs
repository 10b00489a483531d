// StatementModifier: base of the statement modifiers the normalizers chain (inner one first), and the syntax-tree helpers they share.
using System;
using System.Collections.Generic;
using System.Linq;
using EvdeFen.Sql;

namespace rro230o {
	abstract class StatementModifier {
		private readonly StatementModifier inner;
		protected readonly IList<Exception> errors;

		protected StatementModifier(StatementModifier inner, IList<Exception> errors) {
			this.inner = inner;
			this.errors = errors;
		}

		/// <summary>Runs the inner modifier, then this one on the statement and on every query nested in it, innermost first.</summary>
		public void Modify(SqlStatement statement, IDataMetadata metadata) {
			if (inner != null) inner.Modify(statement, metadata);
			Each(statement, errors, each => ModifyStatement(each, metadata));
		}

		/// <summary>Changes one statement (a query nested in another comes on its own).</summary>
		protected abstract void ModifyStatement(SqlStatement statement, IDataMetadata metadata);

		/// <summary>Runs a change on the statement and each nested query; a failure is recorded and the others still run.</summary>
		internal static void Each(SqlStatement statement, IList<Exception> errors, Action<SqlStatement> change) {
			foreach (SqlStatement each in Nested(statement)) {
				try {
					change(each);
				} catch (Exception e) {
					errors.Add(e);
				}
			}
		}

		/// <summary>The statement and every query nested in it (FROM, criteria, columns), innermost first.</summary>
		internal static List<SqlStatement> Nested(SqlStatement statement) {
			List<SqlStatement> list = new List<SqlStatement>();
			Collect(statement, list);
			return list;
		}

		private static void Collect(SqlStatement statement, List<SqlStatement> list) {
			foreach (SqlExpression e in Clauses(statement))
				Visit(e, x => { SqlSelectStatement q = SubQuery(x); if (q != null) Collect(q, list); });
			foreach (SqlTable t in Leaves(statement.GetTable()))
				if (t.GetQuery() != null) Collect(t.GetQuery(), list);
			list.Add(statement);
		}

		/// <summary>Every expression of a statement's own clauses, join conditions included.</summary>
		internal static IEnumerable<SqlExpression> Clauses(SqlStatement s) {
			List<SqlExpression> list = new List<SqlExpression>(s.GetColumns());
			list.Add(s.GetCriteria());
			Joins(s.GetTable(), list);
			SqlQueryStatement q = s as SqlQueryStatement;
			if (q != null) {
				list.AddRange(q.GetGroupBy());
				list.Add(q.GetHaving());
				list.AddRange(q.GetOrderBy().Select(o => o.GetExpression()));
			}
			if (s is SqlUpdateStatement) list.AddRange(((SqlUpdateStatement)s).GetValues());
			return list.Where(e => e != null);
		}

		private static void Joins(SqlTable t, List<SqlExpression> list) {
			SqlJoin j = t as SqlJoin;
			if (j == null) return;
			Joins(j.GetLeft(), list);
			Joins(j.GetRight(), list);
			list.Add(j.GetCondition());
		}

		internal static SqlSelectStatement SubQuery(SqlExpression e) {
			if (e is SqlSubQueryColumn) return ((SqlSubQueryColumn)e).GetQuery();
			if (e is SqlInCriteria) return ((SqlInCriteria)e).GetQuery();
			return e is SqlExistsCriteria ? ((SqlExistsCriteria)e).GetQuery() : null;
		}

		internal static IEnumerable<SqlExpression> Children(SqlExpression e) {
			if (e is SqlLogicalCriteria) return new[] { ((SqlLogicalCriteria)e).GetLeft(), ((SqlLogicalCriteria)e).GetRight() };
			if (e is SqlNotCriteria) return new[] { ((SqlNotCriteria)e).GetInner() };
			if (e is SqlComparisonCriteria) return new[] { ((SqlComparisonCriteria)e).GetLeft(), ((SqlComparisonCriteria)e).GetRight() };
			SqlInCriteria i = e as SqlInCriteria;
			if (i != null) return new[] { i.GetExpression() }.Concat(i.GetValues() ?? new SqlCollection<SqlExpression>());
			SqlBetweenCriteria b = e as SqlBetweenCriteria;
			if (b != null) return new[] { b.GetExpression(), b.GetLow(), b.GetHigh() };
			if (e is SqlIsNullCriteria) return new[] { ((SqlIsNullCriteria)e).GetExpression() };
			SqlOperationExpression o = e as SqlOperationExpression;
			if (o != null) return new[] { o.GetLeft(), o.GetRight() }.Where(x => x != null);
			SqlFormulaColumn f = e as SqlFormulaColumn;
			if (f != null) return f.GetParameters();
			SqlCaseColumn c = e as SqlCaseColumn;
			if (c != null) return new[] { c.GetInput() }.Concat(c.GetWhens().SelectMany(w => new[] { w.GetCondition(), w.GetResult() })).Concat(new[] { c.GetElse() }).Where(x => x != null);
			if (e is SqlGeneralColumn && ((SqlColumn)e).GetValueExpr() != null) return new[] { ((SqlColumn)e).GetValueExpr() };
			return new SqlExpression[0];
		}

		/// <summary>Visits an expression and its parts, parents first; nested queries are not entered.</summary>
		internal static void Visit(SqlExpression e, Action<SqlExpression> action) {
			if (e == null) return;
			action(e);
			foreach (SqlExpression child in Children(e)) Visit(child, action);
		}

		internal static bool Any(SqlExpression e, Func<SqlExpression, bool> test) {
			bool found = false;
			Visit(e, x => found |= test(x));
			return found;
		}

		/// <summary>
		/// Rebuilds an expression bottom-up: each part is first rebuilt from its changed children, then replaced by what
		/// change returns for it. Unchanged parts stay the same objects; columns keep their alias.
		/// </summary>
		internal static SqlExpression Map(SqlExpression e, Func<SqlExpression, SqlExpression> change) {
			if (e == null) return null;
			List<SqlExpression> old = Children(e).ToList();
			List<SqlExpression> now = old.Select(x => Map(x, change)).ToList();
			SqlExpression r = e;
			if (!old.SequenceEqual(now)) r = Rebuild(e, now);
			return change(r);
		}

		private static SqlExpression Rebuild(SqlExpression e, List<SqlExpression> c) {
			if (e is SqlLogicalCriteria) return new SqlLogicalCriteria(((SqlLogicalCriteria)e).GetOperator(), c[0], c[1]);
			if (e is SqlNotCriteria) return new SqlNotCriteria(c[0]);
			if (e is SqlComparisonCriteria) return new SqlComparisonCriteria(c[0], ((SqlComparisonCriteria)e).GetOperator(), c[1]);
			SqlInCriteria i = e as SqlInCriteria;
			if (i != null) return i.GetQuery() != null ? new SqlInCriteria(c[0], i.GetQuery(), i.IsNot()) : new SqlInCriteria(c[0], new SqlCollection<SqlExpression>(c.Skip(1)), i.IsNot());
			if (e is SqlBetweenCriteria) return new SqlBetweenCriteria(c[0], c[1], c[2], ((SqlBetweenCriteria)e).IsNot());
			if (e is SqlIsNullCriteria) return new SqlIsNullCriteria(c[0], ((SqlIsNullCriteria)e).IsNot());
			SqlColumn r;
			SqlOperationExpression o = e as SqlOperationExpression;
			SqlFormulaColumn f = e as SqlFormulaColumn;
			SqlCaseColumn k = e as SqlCaseColumn;
			if (o != null) r = o.IsUnary() ? new SqlOperationExpression(o.GetOperator(), null, c[0]) : new SqlOperationExpression(o.GetOperator(), c[0], c[1]);
			else if (f != null) {
				SqlFormulaColumn n = new SqlFormulaColumn(f.GetFunctionName(), null, new SqlCollection<SqlExpression>(c), f.GetOverClause());
				n.SetDistinct(f.IsDistinct());
				r = n;
			} else if (k != null) {
				int at = k.GetInput() == null ? 0 : 1;
				SqlCollection<SqlCaseWhen> whens = new SqlCollection<SqlCaseWhen>();
				for (int w = 0; w < k.GetWhens().Size(); w++) whens.Add(new SqlCaseWhen(c[at + 2 * w], c[at + 2 * w + 1]));
				r = new SqlCaseColumn(at == 1 ? c[0] : null, whens, k.GetElse() == null ? null : c[c.Count - 1]);
			} else r = new SqlGeneralColumn(((SqlColumn)e).GetTable(), ((SqlColumn)e).GetColumnName(), null, c[0]);
			r.SetAlias(((SqlColumn)e).GetAlias());
			return r;
		}

		/// <summary>A deep copy of an expression without its alias, made by writing it out and reading it back.</summary>
		internal static SqlExpression Copy(SqlExpression e) {
			SqlColumn c = new SqlParser("SELECT " + e).GetStatement().GetColumns().Get(0);
			return c is SqlGeneralColumn && c.GetColumnName() == null && c.GetValueExpr() != null ? c.GetValueExpr() : c;
		}

		/// <summary>An expression as a select-list column with the given alias.</summary>
		internal static SqlColumn AsColumn(SqlExpression e, string alias) {
			SqlColumn c = e as SqlColumn;
			if (c == null || c is SqlWildcardColumn) return new SqlGeneralColumn(null, null, alias, e);
			c.SetAlias(alias);
			return c;
		}

		/// <summary>Applies a change to every column of the select list, keeping each column's alias.</summary>
		internal static void MapColumns(SqlStatement s, Func<SqlExpression, SqlExpression> change) {
			SqlCollection<SqlColumn> columns = s.GetColumns();
			for (int index = 0; index < columns.Size(); index++) {
				SqlColumn c = columns.Get(index);
				if (c is SqlWildcardColumn) continue;
				SqlExpression r = Map(c, change);
				if (r != c) columns.Set(index, AsColumn(r, c.GetAlias()));
			}
		}

		/// <summary>Applies a change to the conditions of every join of a FROM item.</summary>
		internal static SqlTable MapJoins(SqlTable t, Func<SqlExpression, SqlExpression> change) {
			SqlJoin j = t as SqlJoin;
			if (j == null) return t;
			return new SqlJoin(MapJoins(j.GetLeft(), change), MapJoins(j.GetRight(), change), j.GetJoinType(), Map(j.GetCondition(), change));
		}

		internal static void MapGroupBy(SqlQueryStatement q, Func<SqlExpression, SqlExpression> change) {
			q.SetGroupBy(new SqlCollection<SqlExpression>(q.GetGroupBy().Select(e => Map(e, change))));
		}

		internal static void MapOrderBy(SqlQueryStatement q, Func<SqlExpression, SqlExpression> change) {
			q.SetOrderBy(new SqlCollection<SqlOrderSpec>(q.GetOrderBy().Select(o => new SqlOrderSpec(Map(o.GetExpression(), change), o.IsDescending()))));
		}

		/// <summary>A plain column reference ([table.]name), or null.</summary>
		internal static SqlGeneralColumn Ref(SqlExpression e) {
			SqlGeneralColumn g = e as SqlGeneralColumn;
			return g != null && !(g is SqlWildcardColumn) && g.GetValueExpr() == null && g.GetColumnName() != null ? g : null;
		}

		private static readonly string[] aggregates = { "COUNT", "SUM", "AVG", "MIN", "MAX" };

		internal static bool IsAggregate(SqlExpression e) {
			SqlFormulaColumn f = e as SqlFormulaColumn;
			return f != null && f.GetOverClause() == null && Array.IndexOf(aggregates, f.GetFunctionName().ToUpperInvariant()) >= 0;
		}

		internal static bool HasAggregate(SqlExpression e) { return Any(e, IsAggregate); }

		internal static bool HasSubQuery(SqlExpression e) { return Any(e, x => SubQuery(x) != null); }

		internal static List<SqlExpression> Conjuncts(SqlExpression e) {
			List<SqlExpression> list = new List<SqlExpression>();
			SqlLogicalCriteria l = e as SqlLogicalCriteria;
			if (l != null && l.GetOperator() == SqlLogicalType.AND) {
				list.AddRange(Conjuncts(l.GetLeft()));
				list.AddRange(Conjuncts(l.GetRight()));
			} else if (e != null) list.Add(e);
			return list;
		}

		internal static SqlExpression And(IEnumerable<SqlExpression> parts) {
			SqlExpression result = null;
			foreach (SqlExpression p in parts) result = result == null ? p : new SqlLogicalCriteria(SqlLogicalType.AND, result, p);
			return result;
		}

		internal static string Name(SqlTable t) { return EngineUtil.ValueOrDefault(t.GetAlias(), t.GetName()); }

		internal static List<SqlTable> Leaves(SqlTable t) {
			List<SqlTable> list = new List<SqlTable>();
			SqlJoin j = t as SqlJoin;
			if (j != null) {
				list.AddRange(Leaves(j.GetLeft()));
				list.AddRange(Leaves(j.GetRight()));
			} else if (t != null) list.Add(t);
			return list;
		}

		/// <summary>The name the query layer gives an output column: its alias, column name, function name or ExprN.</summary>
		internal static string Label(SqlColumn c, int position) {
			if (!EngineUtil.IsEmpty(c.GetAlias())) return c.GetAlias();
			if (c is SqlGeneralColumn && !EngineUtil.IsEmpty(c.GetColumnName())) return c.GetColumnName();
			SqlFormulaColumn f = c as SqlFormulaColumn;
			return f != null ? f.GetFunctionName() : "Expr" + position;
		}

		/// <summary>The output column names of a query, or null when a table's columns are unknown.</summary>
		internal static List<string> Labels(SqlSelectStatement q, IDataMetadata metadata) {
			List<string> result = new List<string>();
			foreach (SqlColumn c in q.GetColumns()) {
				if (!(c is SqlWildcardColumn)) {
					result.Add(Label(c, result.Count + 1));
					continue;
				}
				foreach (SqlTable t in Leaves(q.GetTable())) {
					if (c.GetTable() != null && !EngineUtil.EqualsIgnoreCase(Name(c.GetTable()), Name(t))) continue;
					List<string> names = Columns(t, metadata);
					if (names == null) return null;
					result.AddRange(names);
				}
			}
			return result;
		}

		/// <summary>The columns of a FROM item, or null when unknown.</summary>
		internal static List<string> Columns(SqlTable t, IDataMetadata metadata) {
			if (t.GetQuery() != null) return Labels(t.GetQuery(), metadata);
			ColumnInfo[] found = metadata == null || t is SqlJoin ? null : metadata.GetColumns(t.GetCatalog(), t.GetSchema(), t.GetName());
			return found == null ? null : found.Select(c => c.GetColumnName()).ToList();
		}

		/// <summary>True when a FROM item of the query has the column, false when none has, null when that is unknown.</summary>
		internal static bool? IsSource(SqlSelectStatement q, string name, IDataMetadata metadata) {
			foreach (SqlTable t in Leaves(q.GetTable())) {
				List<string> names = Columns(t, metadata);
				if (names == null) return null;
				if (names.Any(n => EngineUtil.EqualsIgnoreCase(n, name))) return true;
			}
			return false;
		}

		/// <summary>The FROM item a column reference reads, or null when it is not one of them or that is unknown.</summary>
		internal static SqlTable Owner(SqlSelectStatement q, SqlGeneralColumn c, IDataMetadata metadata) {
			SqlTable found = null;
			foreach (SqlTable t in Leaves(q.GetTable())) {
				bool match;
				if (c.GetTable() != null) match = EngineUtil.EqualsIgnoreCase(Name(c.GetTable()), Name(t));
				else {
					List<string> names = Columns(t, metadata);
					if (names == null) return null;
					match = names.Any(n => EngineUtil.EqualsIgnoreCase(n, c.GetColumnName()));
				}
				if (!match) continue;
				if (found != null) return null;
				found = t;
			}
			return found;
		}

		/// <summary>The FROM items an expression reads, or null when one of its references cannot be placed or it has a sub-query.</summary>
		internal static List<SqlTable> Reads(SqlSelectStatement q, SqlExpression e, IDataMetadata metadata) {
			if (HasSubQuery(e)) return null;
			List<SqlTable> tables = new List<SqlTable>();
			bool known = true;
			Visit(e, x => {
				SqlGeneralColumn r = Ref(x);
				if (r == null) return;
				SqlTable t = Owner(q, r, metadata);
				if (t == null) known = false;
				else if (!tables.Contains(t)) tables.Add(t);
			});
			return known ? tables : null;
		}

		internal static SqlConstantColumn Literal(bool value) { return new SqlConstantColumn(new SqlValue(SqlValueType.BOOLEAN, value ? "true" : "false")); }

		internal static bool IsConstant(SqlExpression e) { return e is SqlConstantColumn && !((SqlConstantColumn)e).IsParameter(); }
	}
}
