// QueryDataAccess: the query layer: runs on the client what the feed's ops do not: joins, sub-queries, WHERE, expressions and
// functions, GROUP BY with aggregates, HAVING, ORDER BY, DISTINCT, LIMIT and OFFSET.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using EvdeFen.Sql;

namespace rro230o {
	/// <summary>
	/// Only SELECT statements are evaluated here, and every other statement goes to inner
	/// unchanged. A SELECT reads its base tables from inner as plain SELECT * reads, then evaluates
	/// everything else over the rows in memory.
	/// </summary>
	class QueryDataAccess : FeedDataAccess {
		public QueryDataAccess(IDataConnection connection, IDataAccess inner) : base(connection, inner) { }

		public override IEnumerable<object[]> Execute(SqlStatement statement, IDictionary<string, object> parameters, out ColumnInfo[] columns) {
			SqlSelectStatement select = statement as SqlSelectStatement;
			if (select == null) return inner.Execute(statement, parameters, out columns);
			// Select returns a list, so the whole result is built before the caller enumerates any
			// row.
			return new Query(inner, parameters).Select(select, null, out columns);
		}

		/// <summary>The value of an expression that needs no row, such as a procedure's argument.</summary>
		internal static object Constant(SqlExpression expression, IDictionary<string, object> parameters) {
			// The relation has no columns and no rows of its own, so any column reference in the
			// expression has nothing to resolve against and raises the invalid-column error.
			return new Query(null, parameters).Value(expression, new Env(new Relation(), new object[0], null));
		}

		/// <summary>Rows with their columns, each column known by its table (alias) and name.</summary>
		internal sealed class Relation {
			internal readonly List<string> Tables = new List<string>();
			internal readonly List<ColumnInfo> Columns = new List<ColumnInfo>();
			/// <summary>
			/// Tables and Columns are parallel lists: entry i of each describes the same column.
			/// Every row holds one value per column, in that order.
			/// </summary>
			internal List<object[]> Rows = new List<object[]>();

			internal void Add(string table, ColumnInfo column) { Tables.Add(table); Columns.Add(column); }
		}

		/// <summary>One row being evaluated: its relation and values, the group it stands for, and the outer query's row.</summary>
		internal sealed class Env {
			internal readonly Relation Relation;
			internal readonly object[] Values;
			internal readonly Env Outer;
			/// <summary>
			/// Group is set only on the Envs that Group returns; for those, Values hold the group's
			/// first row and aggregates read Group instead. Aliases is filled while the output
			/// values are computed, so ORDER BY and later select items can name an earlier output
			/// label.
			/// </summary>
			internal List<object[]> Group;
			internal Dictionary<string, object> Aliases;

			internal Env(Relation relation, object[] values, Env outer) { Relation = relation; Values = values; Outer = outer; }
		}

		/// <summary>
		/// Names are compared upper-cased by HasAggregate and Function. A function named here with
		/// no OVER clause makes the query a grouped one.
		/// </summary>
		private static readonly string[] aggregates = { "COUNT", "SUM", "AVG", "MIN", "MAX" };

		internal sealed class Query {
			private readonly IDataAccess source;
			private readonly IDictionary<string, object> parameters;
			/// <summary>
			/// One evaluation context is shared by every scalar function call of this query.
			/// </summary>
			private readonly FunctionEvaluationContext functions = new FunctionEvaluationContext();

			internal Query(IDataAccess source, IDictionary<string, object> parameters) {
				this.source = source;
				this.parameters = parameters ?? new Dictionary<string, object>();
			}

			/// <summary>
			/// Steps run in this order: FROM, WHERE, select-list expansion, grouping and HAVING,
			/// output values with their sort keys, ORDER BY, DISTINCT, then OFFSET and LIMIT. outer
			/// is the current row of an enclosing query, which lets a correlated sub-query read
			/// that row's columns.
			/// </summary>
			internal List<object[]> Select(SqlSelectStatement select, Env outer, out ColumnInfo[] columns) {
				Relation from = select.GetTable() == null ? Single() : Table(select.GetTable(), select, outer);
				List<Env> rows = new List<Env>();
				foreach (object[] values in from.Rows) {
					Env env = new Env(from, values, outer);
					// Only a WHERE result of true keeps a row; false and NULL both drop it.
					if (select.GetCriteria() == null || True(Value(select.GetCriteria(), env))) rows.Add(env);
				}
				// The output columns: * and t.* expand to the source's columns.
				List<SqlColumn> items = new List<SqlColumn>();
				// outputs pairs each output label with its source column, or with null for an
				// expression. Its indexes match those of items.
				List<KeyValuePair<string, ColumnInfo>> outputs = new List<KeyValuePair<string, ColumnInfo>>();
				foreach (SqlColumn column in select.GetColumns()) {
					if (column is SqlWildcardColumn) {
						string table = column.GetTable() == null ? null : Name(column.GetTable());
						for (int index = 0; index < from.Columns.Count; index++) {
							if (table != null && !EngineUtil.EqualsIgnoreCase(table, from.Tables[index])) continue;
							// Each expanded column is rebuilt as a qualified reference, so a name
							// shared by two joined tables still reads its own table's value.
							items.Add(new SqlGeneralColumn(new SqlTable(from.Tables[index]), from.Columns[index].GetColumnName(), null, null));
							outputs.Add(new KeyValuePair<string, ColumnInfo>(from.Columns[index].GetColumnName(), from.Columns[index]));
						}
					} else {
						items.Add(column);
						// Label receives the 1-based position of the item just added, so an
						// unnamed third item is labelled Expr3.
						outputs.Add(new KeyValuePair<string, ColumnInfo>(Label(column, items.Count), Source(column, from)));
					}
				}
				bool grouped = select.GetGroupBy().Size() > 0 || select.GetHaving() != null || items.Any(HasAggregate);
				if (grouped) rows = Group(select, rows, from, outer);
				// Each kept row gives its output values and its ORDER BY keys.
				List<object[]> result = new List<object[]>();
				List<object[]> keys = new List<object[]>();
				SqlCollection<SqlOrderSpec> order = select.GetOrderBy();
				foreach (Env env in rows) {
					object[] values = new object[items.Count];
					env.Aliases = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
					for (int index = 0; index < items.Count; index++) {
						values[index] = Value(items[index], env);
						// When two outputs share a label, the first one wins. Column consults
						// Aliases only after the row's own columns fail to match.
						if (!env.Aliases.ContainsKey(outputs[index].Key)) env.Aliases[outputs[index].Key] = values[index];
					}
					object[] key = new object[order.Size()];
					for (int index = 0; index < key.Length; index++) {
						SqlExpression expression = order.Get(index).GetExpression();
						SqlConstantColumn position = expression as SqlConstantColumn;
						object number = position != null && !position.IsParameter() ? position.GetValue().GetOriginalValue() : null;
						// A long literal between 1 and the output width sorts by that output
						// position, so ORDER BY 2 uses values[1]. Any other literal, and any
						// parameter, is evaluated as an expression.
						key[index] = number is long && (long)number >= 1 && (long)number <= values.Length ? values[(long)number - 1] : Value(expression, env);
					}
					result.Add(values);
					keys.Add(key);
				}
				if (order.Size() > 0) {
					// The positions are sorted with the original index as the last tie-breaker.
					// This keeps rows with equal keys in input order, even though Array.Sort is
					// not stable.
					int[] positions = Enumerable.Range(0, result.Count).ToArray();
					Array.Sort(positions, (a, b) => {
						for (int index = 0; index < order.Size(); index++) {
							int compared = Compare(keys[a][index], keys[b][index]);
							if (compared != 0) return order.Get(index).IsDescending() ? -compared : compared;
						}
						return a.CompareTo(b);
					});
					result = positions.Select(position => result[position]).ToList();
				}
				if (select.IsDistinct()) {
					List<object[]> distinct = new List<object[]>();
					foreach (object[] values in result)
						if (!distinct.Any(kept => kept.Length == values.Length && Enumerable.Range(0, values.Length).All(index => Compare(kept[index], values[index]) == 0))) distinct.Add(values);
					result = distinct;
				}
				// A negative offset counts as 0, and a negative limit means no limit. OFFSET 2
				// LIMIT 3 keeps rows 3 to 5.
				int offset = Math.Max(select.GetOffset(), 0), limit = select.GetLimit();
				result = result.Skip(offset).Take(limit >= 0 ? limit : int.MaxValue).ToList();
				columns = new ColumnInfo[outputs.Count];
				for (int index = 0; index < columns.Length; index++) {
					ColumnInfo known = outputs[index].Value;
					// A computed column takes its type from the first non-null value in the final
					// rows. Its size, precision and scale are then 0, and it is not a key.
					int type = known != null ? known.GetDataType() : Type(result, index);
					columns[index] = new ColumnInfo(outputs[index].Key, type, known != null ? known.GetColumnSize() : 0, known != null ? known.GetPrecision() : 0, known != null ? known.GetScale() : 0, known != null && known.IsKey());
				}
				return result;
			}

			/// <summary>The one row a SELECT without FROM evaluates over.</summary>
			private static Relation Single() {
				Relation relation = new Relation();
				// One empty row makes the select list evaluate once, so SELECT 1 returns a single
				// row.
				relation.Rows.Add(new object[0]);
				return relation;
			}

			/// <summary>
			/// When an alias is present, it is the name that columns are qualified with.
			/// </summary>
			private static string Name(SqlTable table) { return EngineUtil.ValueOrDefault(table.GetAlias(), table.GetName()); }

			/// <summary>The rows of a FROM item: a feed or system table, a sub-query or a join.</summary>
			private Relation Table(SqlTable table, SqlSelectStatement select, Env outer) {
				SqlJoin join = table as SqlJoin;
				if (join != null) return Join(join, outer);
				ColumnInfo[] columns;
				IEnumerable<object[]> rows;
				if (table.GetQuery() != null) {
					// A derived table is evaluated with the same outer row, so it can also read
					// the enclosing query's columns.
					rows = Select(table.GetQuery(), outer, out columns);
				} else {
					// LIMIT goes down to the feed only when nothing before it filters, groups or sorts.
					SqlSelectStatement read = new SqlSelectStatement();
					read.SetTable(new SqlTable(table.GetCatalog(), table.GetSchema(), table.GetName(), null));
					read.GetColumns().Add(new SqlWildcardColumn());
					// plain holds only when this table is the whole FROM of the query and no
					// clause could change which rows come first. A join side is called with select
					// null, so it never qualifies.
					bool plain = select != null && select.GetTable() == table && select.GetCriteria() == null && select.GetGroupBy().Size() == 0
						&& select.GetHaving() == null && select.GetOrderBy().Size() == 0 && !select.IsDistinct() && !select.GetColumns().Any(HasAggregate);
					// The feed must also return the rows that will be skipped. LIMIT 10 OFFSET 5
					// reads 15 rows, and Select then skips 5 and keeps 10.
					if (plain && select.GetLimit() >= 0) read.SetLimit(select.GetLimit() + Math.Max(select.GetOffset(), 0));
					rows = source.Execute(read, parameters, out columns);
				}
				Relation relation = new Relation();
				// Every column is tagged with the item's alias or name, which Find uses to resolve
				// qualified references.
				foreach (ColumnInfo column in columns) relation.Add(Name(table), column);
				relation.Rows = rows.ToList();
				return relation;
			}

			private Relation Join(SqlJoin join, Env outer) {
				// Both sides are read in full, because select is null for them.
				Relation left = Table(join.GetLeft(), null, outer), right = Table(join.GetRight(), null, outer);
				Relation joined = new Relation();
				for (int index = 0; index < left.Columns.Count; index++) joined.Add(left.Tables[index], left.Columns[index]);
				for (int index = 0; index < right.Columns.Count; index++) joined.Add(right.Tables[index], right.Columns[index]);
				JoinType type = join.GetJoinType();
				SqlExpression condition = join.GetCondition();
				List<int[]> natural = new List<int[]>();
				// For a NATURAL join, each left column is paired with every right column of the
				// same name, ignoring case.
				if (type == JoinType.NATURAL)
					for (int a = 0; a < left.Columns.Count; a++)
						for (int b = 0; b < right.Columns.Count; b++)
							if (EngineUtil.EqualsIgnoreCase(left.Columns[a].GetColumnName(), right.Columns[b].GetColumnName())) natural.Add(new[] { a, b });
				bool[] rightMatched = new bool[right.Rows.Count];
				foreach (object[] l in left.Rows) {
					bool matched = false;
					for (int r = 0; r < right.Rows.Count; r++) {
						// Each candidate row is the left row followed by the right row, the same
						// layout as joined.Columns. This lets the ON condition resolve columns
						// through joined.
						object[] values = l.Concat(right.Rows[r]).ToArray();
						// A NATURAL pair is kept only when every shared column is equal and
						// non-null. With no shared columns, All is true and every pair is kept, as
						// in a cross join.
						bool keep = type == JoinType.NATURAL ? natural.All(pair => Compare(l[pair[0]], right.Rows[r][pair[1]]) == 0 && l[pair[0]] != null)
							: condition == null || True(Value(condition, new Env(joined, values, outer)));
						if (!keep) continue;
						joined.Rows.Add(values);
						// rightMatched records the right rows that met some left row, so the RIGHT
						// and FULL pass below pads only the others.
						matched = rightMatched[r] = true;
					}
					// An unmatched left row of a LEFT or FULL join gets NULL for every right
					// column.
					if (!matched && (type == JoinType.LEFT || type == JoinType.FULL)) joined.Rows.Add(l.Concat(new object[right.Columns.Count]).ToArray());
				}
				if (type == JoinType.RIGHT || type == JoinType.FULL)
					for (int r = 0; r < right.Rows.Count; r++)
						if (!rightMatched[r]) joined.Rows.Add(new object[left.Columns.Count].Concat(right.Rows[r]).ToArray());
				return joined;
			}

			/// <summary>Groups the rows by the GROUP BY values; each group is kept when HAVING holds.</summary>
			private List<Env> Group(SqlSelectStatement select, List<Env> rows, Relation from, Env outer) {
				List<Env> groups = new List<Env>();
				List<object[]> keys = new List<object[]>();
				SqlCollection<SqlExpression> by = select.GetGroupBy();
				foreach (Env env in rows) {
					// Each row's key is its list of GROUP BY values. With no GROUP BY the key is
					// empty, so all rows fall into one group.
					object[] key = by.Select(expression => Value(expression, env)).ToArray();
					// Groups are found by a linear search using Compare. Keys equal ignoring case
					// or numeric type share a group, and NULL keys group together because two
					// NULLs compare as 0.
					int found = keys.FindIndex(known => Enumerable.Range(0, key.Length).All(index => Compare(known[index], key[index]) == 0));
					if (found < 0) {
						keys.Add(key);
						// The group's Values are its first row, so a plain column in the select
						// list reads that row's value.
						Env group = new Env(from, env.Values, outer);
						group.Group = new List<object[]>();
						groups.Add(group);
						found = groups.Count - 1;
					}
					groups[found].Group.Add(env.Values);
				}
				// With no rows and no GROUP BY, an aggregate query still returns one row over an
				// empty group. For example, COUNT(*) over an empty table gives 0, and plain
				// columns are NULL.
				if (groups.Count == 0 && by.Size() == 0) {
					Env empty = new Env(from, new object[from.Columns.Count], outer);
					empty.Group = new List<object[]>();
					groups.Add(empty);
				}
				// HAVING is evaluated against the group Env, so any aggregate in it reads the
				// group's rows.
				return select.GetHaving() == null ? groups : groups.Where(group => True(Value(select.GetHaving(), group))).ToList();
			}

			private static bool HasAggregate(SqlExpression expression) {
				SqlFormulaColumn formula = expression as SqlFormulaColumn;
				// A name from the aggregate list that carries an OVER clause is not counted as an
				// aggregate here.
				if (formula != null) return formula.GetOverClause() == null && Array.IndexOf(aggregates, formula.GetFunctionName().ToUpperInvariant()) >= 0;
				SqlOperationExpression operation = expression as SqlOperationExpression;
				// Operands are searched recursively; a unary operation has no left operand.
				if (operation != null) return (operation.GetLeft() != null && HasAggregate(operation.GetLeft())) || HasAggregate(operation.GetRight());
				SqlColumn column = expression as SqlColumn;
				// A column that carries a value expression, such as an aliased formula, is
				// searched through that expression.
				return column != null && column.GetValueExpr() != null && HasAggregate(column.GetValueExpr());
			}

			private static string Label(SqlColumn column, int position) {
				// Example: SELECT a, x AS y, COUNT(*), 1 labels its columns a, y, COUNT and Expr4.
				if (!EngineUtil.IsEmpty(column.GetAlias())) return column.GetAlias();
				if (column is SqlGeneralColumn && !EngineUtil.IsEmpty(column.GetColumnName())) return column.GetColumnName();
				SqlFormulaColumn formula = column as SqlFormulaColumn;
				return formula != null ? formula.GetFunctionName() : "Expr" + position;
			}

			/// <summary>The source column a plain column reference reads, whose type it keeps.</summary>
			private static ColumnInfo Source(SqlColumn column, Relation from) {
				// Only a plain column reference keeps its source's type, size and key flag.
				// Anything else returns null and takes its type from the data.
				if (!(column is SqlGeneralColumn) || column.GetValueExpr() != null) return null;
				int index = Find(from, column);
				return index < 0 ? null : from.Columns[index];
			}

			private static int Find(Relation relation, SqlColumn column) {
				string table = column.GetTable() == null ? null : Name(column.GetTable());
				for (int index = 0; index < relation.Columns.Count; index++)
					if (EngineUtil.EqualsIgnoreCase(relation.Columns[index].GetColumnName(), column.GetColumnName()) && (table == null || EngineUtil.EqualsIgnoreCase(table, relation.Tables[index]))) return index;
				return -1;
			}

			private static int Type(List<object[]> rows, int index) {
				object value = rows.Select(row => row[index]).FirstOrDefault(each => each != null);
				// An empty or all-NULL column, or a value of any type not listed below, gives 16.
				if (value == null) return 16;
				switch (System.Type.GetTypeCode(value.GetType())) {
				case TypeCode.Boolean: return 2;
				case TypeCode.Int32: case TypeCode.Int16: case TypeCode.Byte: return 11;
				case TypeCode.Int64: return 12;
				case TypeCode.Double: case TypeCode.Single: return 8;
				case TypeCode.Decimal: return 7;
				case TypeCode.DateTime: return 6;
				default: return 16;
				}
			}

			/// <summary>
			/// NULL and any non-boolean value count as not true.
			/// </summary>
			internal static bool True(object value) { return value is bool && (bool)value; }

			/// <summary>Compares two values as SQL does: numbers by value (a boolean as 1 or 0), dates in time, text ignoring case; NULL first.</summary>
			internal static int Compare(object a, object b) {
				// NULL sorts before any value, and two NULLs compare as equal. Comparison
				// operators catch NULL before they reach this method.
				if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
				// Numbers and booleans compare as decimals, so 2 equals 2.0 and true equals 1.
				if ((a is bool || IsNumber(a)) && (b is bool || IsNumber(b))) return Convert.ToDecimal(a).CompareTo(Convert.ToDecimal(b));
				if (a is DateTime || b is DateTime) {
					DateTime x, y;
					// A date compared with text is ordered in time only when Date accepts the
					// text. Otherwise it falls through to the checks below.
					if (AsDate(a, out x) && AsDate(b, out y)) return x.CompareTo(y);
				}
				if (IsNumber(a) || IsNumber(b)) {
					decimal x, y;
					// A number compared with text is ordered numerically when both parse in the
					// invariant culture. For example, 10 sorts after "9", whereas text order would
					// put "10" first.
					if (decimal.TryParse(Text(a), NumberStyles.Float, CultureInfo.InvariantCulture, out x) && decimal.TryParse(Text(b), NumberStyles.Float, CultureInfo.InvariantCulture, out y)) return x.CompareTo(y);
				}
				// Any other pair compares as text, ordinally and ignoring case, with dates written
				// as yyyy-MM-dd HH:mm:ss.
				return string.Compare(Text(a), Text(b), StringComparison.OrdinalIgnoreCase);
			}

			private static bool IsNumber(object value) { return value is int || value is long || value is double || value is decimal || value is float || value is short || value is byte; }

			private static bool AsDate(object value, out DateTime date) {
				if (value is DateTime) { date = (DateTime)value; return true; }
				return Date(Text(value), out date);
			}

			private static string Text(object value) {
				if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
				return Convert.ToString(value, CultureInfo.InvariantCulture);
			}

			internal object Value(SqlExpression expression, Env env) {
				SqlConstantColumn constant = expression as SqlConstantColumn;
				// A parameter is looked up by name each time it is evaluated; a literal yields its
				// own value.
				if (constant != null) return constant.IsParameter() ? Parameter(constant.GetParameterName()) : constant.GetValue().GetOriginalValue();
				SqlOperationExpression operation = expression as SqlOperationExpression;
				if (operation != null) {
					// The operator itself is applied by SqlOperationExpression.Evaluate on wrapped
					// values. A unary operator gets a null left operand.
					SqlValue left = operation.IsUnary() ? null : SqlUtilities.GetSqlValueFromObject(Value(operation.GetLeft(), env));
					return SqlOperationExpression.Evaluate(operation.GetOperator(), left, SqlUtilities.GetSqlValueFromObject(Value(operation.GetRight(), env))).GetOriginalValue();
				}
				SqlFormulaColumn formula = expression as SqlFormulaColumn;
				if (formula != null) return Function(formula, env);
				SqlCaseColumn when = expression as SqlCaseColumn;
				if (when != null) {
					object input = when.GetInput() == null ? null : Value(when.GetInput(), env);
					foreach (SqlCaseWhen each in when.GetWhens()) {
						object test = Value(each.GetCondition(), env);
						// A searched CASE takes the first WHEN that is true. A simple CASE takes
						// the first WHEN equal to its input, and a NULL on either side never
						// matches.
						if (when.GetInput() == null ? True(test) : input != null && test != null && Compare(input, test) == 0) return Value(each.GetResult(), env);
					}
					return when.GetElse() == null ? null : Value(when.GetElse(), env);
				}
				SqlSubQueryColumn sub = expression as SqlSubQueryColumn;
				if (sub != null) {
					ColumnInfo[] ignored;
					List<object[]> rows = Select(sub.GetQuery(), env, out ignored);
					// A scalar sub-query gives the first column of its first row, or NULL when it
					// returns no rows.
					return rows.Count > 0 && rows[0].Length > 0 ? rows[0][0] : null;
				}
				SqlColumn column = expression as SqlColumn;
				// A column with a value expression is evaluated through that expression; a bare
				// reference is resolved along the row chain.
				if (column != null) return column.GetValueExpr() != null ? Value(column.GetValueExpr(), env) : Column(column, env);
				// Any other expression is evaluated as a condition.
				return Criteria(expression, env);
			}

			private object Parameter(string name) {
				foreach (KeyValuePair<string, object> parameter in parameters)
					if (EngineUtil.EqualsIgnoreCase(parameter.Key.TrimStart('@'), name)) return parameter.Value is DBNull ? null : parameter.Value;
				throw new OperationException("Query", "No value was given for the parameter @" + name + ".");
			}

			private static object Column(SqlColumn column, Env env) {
				// The current row is searched before each enclosing row, so an inner column hides
				// an outer column of the same name. Output aliases are tried only for unqualified
				// names.
				for (Env each = env; each != null; each = each.Outer) {
					int index = Find(each.Relation, column);
					if (index >= 0) return each.Values[index];
					object alias;
					if (column.GetTable() == null && each.Aliases != null && each.Aliases.TryGetValue(column.GetColumnName(), out alias)) return alias;
				}
				throw new OperationException("Query", "Invalid column name '" + column.GetColumnName() + "'.");
			}

			private object Function(SqlFormulaColumn formula, Env env) {
				string name = formula.GetFunctionName().ToUpperInvariant();
				SqlCollection<SqlExpression> arguments = formula.GetParameters();
				// Aggregates apply only inside a group. Outside one, the name falls through to the
				// function registry below.
				if (env.Group != null && Array.IndexOf(aggregates, name) >= 0) {
					SqlConstantColumn star = arguments.Size() == 1 ? arguments.Get(0) as SqlConstantColumn : null;
					// COUNT(*) and a call with no argument count every row. Otherwise NULL
					// argument values are dropped before aggregating.
					bool all = arguments.Size() == 0 || arguments.Get(0) is SqlWildcardColumn;
					List<object> values = env.Group.Select(row => all ? 1 : Value(arguments.Get(0), new Env(env.Relation, row, env.Outer))).Where(value => value != null).ToList();
					// DISTINCT keeps the first of each set of values that are equal by Compare.
					// COUNT(DISTINCT x) over 'a', 'A' and 1 gives 2.
					if (formula.IsDistinct()) values = values.Where((value, index) => values.FindIndex(other => Compare(other, value) == 0) == index).ToList();
					switch (name) {
					case "COUNT": return values.Count;
					case "MIN": return values.Count == 0 ? null : values.Aggregate((a, b) => Compare(a, b) <= 0 ? a : b);
					case "MAX": return values.Count == 0 ? null : values.Aggregate((a, b) => Compare(a, b) >= 0 ? a : b);
					// SUM and AVG convert each value to decimal, so the result is a decimal. Over
					// no values they give NULL, while COUNT gives 0.
					case "SUM": return values.Count == 0 ? null : (object)values.Sum(value => Convert.ToDecimal(value, CultureInfo.InvariantCulture));
					default: return values.Count == 0 ? null : (object)values.Average(value => Convert.ToDecimal(value, CultureInfo.InvariantCulture));
					}
				}
				IFunction function;
				// Arguments are evaluated before the call, NULLs included, so each function
				// decides for itself how to treat NULL.
				if (!FunctionRegistry.GetFunctions().TryGetValue(name, out function)) throw new OperationException("Query", "Unknown function " + formula.GetFunctionName() + ".");
				object[] args = arguments.Select(argument => Value(argument, env)).ToArray();
				object result = function.Evaluate(functions, args);
				// Date results become DateTime, so Compare and Type treat them as dates.
				return result is DateTimeValue ? ((DateTimeValue)result).ToDateTime() : result;
			}

			private object Criteria(SqlExpression expression, Env env) {
				SqlComparisonCriteria comparison = expression as SqlComparisonCriteria;
				if (comparison != null) {
					object left = Value(comparison.GetLeft(), env), right = Value(comparison.GetRight(), env);
					// A comparison with a NULL on either side is NULL, which drops the row in
					// WHERE.
					if (left == null || right == null) return null;
					switch (comparison.GetOperator()) {
					case SqlComparisonType.EQUAL: return Compare(left, right) == 0;
					case SqlComparisonType.NOT_EQUAL: return Compare(left, right) != 0;
					case SqlComparisonType.LESS: return Compare(left, right) < 0;
					case SqlComparisonType.LESS_EQUAL: return Compare(left, right) <= 0;
					case SqlComparisonType.GREATER: return Compare(left, right) > 0;
					case SqlComparisonType.GREATER_EQUAL: return Compare(left, right) >= 0;
					// Every remaining operator is treated as LIKE or NOT LIKE. The result is true
					// when the match outcome equals whether the operator is LIKE.
					default: return Like(Text(left), Text(right)) == (comparison.GetOperator() == SqlComparisonType.LIKE);
					}
				}
				SqlLogicalCriteria logical = expression as SqlLogicalCriteria;
				if (logical != null) {
					object left = Value(logical.GetLeft(), env);
					// This is three-valued logic: AND stops at a false left side, and OR stops at
					// a true one, without evaluating the right side. NULL AND false is false, NULL
					// AND true is NULL, and NULL OR true is true.
					if (logical.GetOperator() == SqlLogicalType.AND && left is bool && !(bool)left) return false;
					if (logical.GetOperator() == SqlLogicalType.OR && True(left)) return true;
					object right = Value(logical.GetRight(), env);
					if (logical.GetOperator() == SqlLogicalType.AND) return right is bool && !(bool)right ? false : left == null || right == null ? null : (object)true;
					return True(right) ? true : left == null || right == null ? null : (object)false;
				}
				SqlNotCriteria not = expression as SqlNotCriteria;
				if (not != null) {
					object inner = Value(not.GetInner(), env);
					// NOT of NULL stays NULL.
					return inner == null ? null : (object)!True(inner);
				}
				SqlIsNullCriteria isNull = expression as SqlIsNullCriteria;
				// IS NULL and IS NOT NULL never give NULL.
				if (isNull != null) return (Value(isNull.GetExpression(), env) == null) != isNull.IsNot();
				SqlBetweenCriteria between = expression as SqlBetweenCriteria;
				if (between != null) {
					object value = Value(between.GetExpression(), env), low = Value(between.GetLow(), env), high = Value(between.GetHigh(), env);
					if (value == null || low == null || high == null) return null;
					// BETWEEN includes both ends. A NULL value or bound gives NULL.
					return (Compare(value, low) >= 0 && Compare(value, high) <= 0) != between.IsNot();
				}
				SqlInCriteria inList = expression as SqlInCriteria;
				if (inList != null) {
					object value = Value(inList.GetExpression(), env);
					if (value == null) return null;
					IEnumerable<object> candidates;
					if (inList.GetQuery() != null) {
						ColumnInfo[] ignored;
						// An IN sub-query contributes only its first column, evaluated with this
						// row as outer.
						candidates = Select(inList.GetQuery(), env, out ignored).Select(row => row[0]);
					} else {
						candidates = inList.GetValues().Select(each => Value(each, env));
					}
					List<object> all = candidates.ToList();
					if (all.Any(candidate => candidate != null && Compare(value, candidate) == 0)) return !inList.IsNot();
					// With no match, a NULL candidate makes the result NULL for both IN and NOT
					// IN. For example, x IN (1, NULL) with x = 2 gives NULL, not false.
					return all.Contains(null) ? null : (object)inList.IsNot();
				}
				SqlExistsCriteria exists = expression as SqlExistsCriteria;
				if (exists != null) {
					ColumnInfo[] ignored;
					// EXISTS runs the full sub-query with this row as outer, and is true when it
					// returns any row.
					return Select(exists.GetQuery(), env, out ignored).Count > 0;
				}
				throw new OperationException("Query", "Unsupported expression " + expression + ".");
			}

			/// <summary>SQL LIKE: % any run, _ any one character, [..] a set; ignoring case.</summary>
			private static bool Like(string value, string pattern) {
				// Each token becomes regex: % becomes .*, _ becomes ., a bracket set is copied
				// unchanged, and any other run is escaped. For example, "a%[xy]" gives ^a.*[xy]$,
				// which must match the whole value.
				string regex = "^" + Regex.Replace(pattern, @"%|_|\[[^\]]*\]|[^%_\[]+", m => m.Value == "%" ? ".*" : m.Value == "_" ? "." : m.Value[0] == '[' ? m.Value : Regex.Escape(m.Value)) + "$";
				return Regex.IsMatch(value, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
			}
		}
	}
}
