// SqlBuilder: writes a statement tree back as SQL text, quoting identifiers per dialect or quote pattern.
using System;
using System.Text;

namespace EvdeFen.Sql {
	/// <summary>
	/// Until SetIdentifierQuotePattern is called, identifiers are wrapped in square brackets.
	/// </summary>
	public class SqlBuildOptions {
		private string open = "[", close = "]";

		// pattern is open text + "{0}" + close text, e.g. "[{0}]" or "\"{0}\""; "{0}" leaves identifiers bare.
		public void SetIdentifierQuotePattern(string pattern) {
			// The pattern is split at its first "{0}". For example, "[{0}]" gives open "[" and
			// close "]", while "{0}" alone leaves both empty. A null pattern, or one without the
			// placeholder, throws before any field is assigned, so the previous quotes stay in
			// force.
			int i = pattern == null ? -1 : pattern.IndexOf("{0}", StringComparison.Ordinal);
			if (i < 0) throw new ArgumentException("The identifier quote pattern must contain {0}.");
			open = pattern.Substring(0, i);
			// Adding 3 skips the three-character placeholder itself.
			close = pattern.Substring(i + 3);
		}

		public string GetIdentifierQuotePattern() { return open + "{0}" + close; }

		public string QuoteIdentifier(string name) {
			// A closing quote inside the name is escaped by doubling it. With brackets, a]b
			// becomes [a]]b]. When close is empty (bare identifiers) nothing is escaped, and the
			// opening quote is never escaped.
			if (close.Length > 0) name = name.Replace(close, close + close);
			return open + name + close;
		}
	}

	/// <summary>
	/// Holds one statement, which must be set through SetStatement before Build is called. The
	/// options object belongs to the builder, and GetBuildOptions hands out that same object, so
	/// changes to it affect later builds.
	/// </summary>
	public class SqlBuilder {
		private readonly SqlBuildOptions options = new SqlBuildOptions();
		private SqlStatement statement;

		public static SqlBuilder CreateBuilder() { return new SqlBuilder(); }

		// Dialects differ only in identifier quoting: SQLSERVER [x], MYSQL `x`, POSTGRESQL/ORACLE/SQLITE/ANSI "x".
		public static SqlBuilder CreateBuilder(string dialect) {
			SqlBuilder builder = new SqlBuilder();
			// The dialect name is trimmed and compared case-insensitively, and null counts as
			// empty. For example, " mysql " matches MYSQL and selects backticks, while null,
			// empty, DEFAULT and SQLSERVER all keep the brackets.
			switch ((dialect ?? "").Trim().ToUpperInvariant()) {
				case "":
				case "DEFAULT":
				case "SQLSERVER":
					break;
				case "MYSQL":
					builder.options.SetIdentifierQuotePattern("`{0}`");
					break;
				case "POSTGRESQL":
				case "ORACLE":
				case "SQLITE":
				case "ANSI":
					builder.options.SetIdentifierQuotePattern("\"{0}\"");
					break;
				default:
					// An unrecognised dialect is rejected here rather than falling back to the
					// default quoting.
					throw new NotSupportedException("Unknown SQL dialect '" + dialect + "'.");
			}
			return builder;
		}

		public SqlBuildOptions GetBuildOptions() { return options; }
		public void SetStatement(SqlStatement statement) { this.statement = statement; }

		/// <summary>
		/// Each call writes into a new StringBuilder, so Build can be repeated after the statement
		/// or the options change.
		/// </summary>
		public string Build() {
			if (statement == null) throw new InvalidOperationException("No statement to build.");
			StringBuilder sb = new StringBuilder();
			Statement(sb, statement);
			return sb.ToString();
		}

		/// <summary>
		/// This needs no statement. Starting at minimum precedence 0 means the outermost expression
		/// is never wrapped in parentheses.
		/// </summary>
		public string BuildExpression(SqlExpression e) {
			StringBuilder sb = new StringBuilder();
			Expr(sb, e, 0);
			return sb.ToString();
		}

		private void Statement(StringBuilder sb, SqlStatement s) {
			if (s is SqlSelectStatement) Select(sb, (SqlSelectStatement)s);
			else if (s is SqlXsertStatement) {
				sb.Append("INSERT INTO ");
				Table(sb, s.GetTable());
				// With no column list this gives "INSERT INTO t VALUES (...)".
				if (s.GetColumns().Size() > 0) {
					sb.Append(" (");
					List(sb, s.GetColumns());
					sb.Append(")");
				}
				sb.Append(" VALUES (");
				List(sb, ((SqlXsertStatement)s).GetValues());
				sb.Append(")");
			} else if (s is SqlUpdateStatement) {
				sb.Append("UPDATE ");
				Table(sb, s.GetTable());
				sb.Append(" SET ");
				// Columns and values are paired by index, so values needs at least as many entries
				// as columns. Each column goes through Expr, so a column bound to a table comes
				// out qualified, e.g. SET [t].[a] = 1.
				SqlCollection<SqlExpression> values = ((SqlUpdateStatement)s).GetValues();
				for (int i = 0; i < s.GetColumns().Size(); i++) {
					if (i > 0) sb.Append(", ");
					Expr(sb, s.GetColumns().Get(i), 0);
					sb.Append(" = ");
					Expr(sb, values.Get(i), 0);
				}
				Where(sb, s);
			} else if (s is SqlDeleteStatement) {
				sb.Append("DELETE FROM ");
				Table(sb, s.GetTable());
				Where(sb, s);
			} else if (s is SqlExecStatement) {
				sb.Append("EXEC ");
				Table(sb, s.GetTable());
				int i = 0;
				// Parameters are separated by a space before the first and commas after it. A
				// named parameter is written as @name when it is a variable, bare when it is a
				// plain word, and quoted otherwise, followed by " = ". For example, EXEC [p] @x =
				// 1, [my arg] = 'a'; an unnamed parameter writes only its value.
				foreach (SqlExecParameter a in ((SqlExecStatement)s).GetParameters()) {
					sb.Append(i++ == 0 ? " " : ", ");
					if (a.GetName() != null) sb.Append(a.IsVariable() ? "@" + a.GetName() : IsPlainWord(a.GetName()) ? a.GetName() : options.QuoteIdentifier(a.GetName())).Append(" = ");
					Expr(sb, a.GetValue(), 0);
				}
			} else {
				throw new NotSupportedException("Cannot build a " + s.GetType().Name + ".");
			}
		}

		/// <summary>
		/// A name is a plain word when it is non-empty, does not start with a digit, and contains
		/// only letters, digits or '_'. char.IsLetterOrDigit accepts non-ASCII letters as well. So
		/// "a_1" passes, while "1a" and "my arg" do not.
		/// </summary>
		private static bool IsPlainWord(string s) {
			if (s.Length == 0 || char.IsDigit(s[0])) return false;
			foreach (char c in s) if (!char.IsLetterOrDigit(c) && c != '_') return false;
			return true;
		}

		private void Select(StringBuilder sb, SqlSelectStatement s) {
			sb.Append("SELECT ");
			if (s.IsDistinct()) sb.Append("DISTINCT ");
			// A negative TOP means it is absent, and TOP 0 is still written. LIMIT and OFFSET
			// below follow the same rule. All three are written the same way whatever the dialect,
			// because only identifier quoting varies.
			if (s.GetTop() >= 0) sb.Append("TOP ").Append(s.GetTop()).Append(' ');
			int i = 0;
			foreach (SqlColumn c in s.GetColumns()) {
				if (i++ > 0) sb.Append(", ");
				Expr(sb, c, 0);
				if (c.GetAlias() != null) sb.Append(" AS ").Append(options.QuoteIdentifier(c.GetAlias()));
			}
			// Without a table the FROM clause is left out, as in SELECT 1.
			if (s.GetTable() != null) {
				sb.Append(" FROM ");
				Table(sb, s.GetTable());
			}
			Where(sb, s);
			if (s.GetGroupBy().Size() > 0) {
				sb.Append(" GROUP BY ");
				List(sb, s.GetGroupBy());
			}
			if (s.GetHaving() != null) {
				sb.Append(" HAVING ");
				Expr(sb, s.GetHaving(), 0);
			}
			if (s.GetOrderBy().Size() > 0) {
				sb.Append(" ORDER BY ");
				Order(sb, s.GetOrderBy());
			}
			if (s.GetLimitClause() >= 0) sb.Append(" LIMIT ").Append(s.GetLimitClause());
			if (s.GetOffset() >= 0) sb.Append(" OFFSET ").Append(s.GetOffset());
		}

		private void Where(StringBuilder sb, SqlStatement s) {
			if (s.GetCriteria() == null) return;
			sb.Append(" WHERE ");
			Expr(sb, s.GetCriteria(), 0);
		}

		private void List<T>(StringBuilder sb, SqlCollection<T> items) where T : SqlExpression {
			for (int i = 0; i < items.Size(); i++) {
				if (i > 0) sb.Append(", ");
				Expr(sb, items.Get(i), 0);
			}
		}

		private void Order(StringBuilder sb, SqlCollection<SqlOrderSpec> specs) {
			for (int i = 0; i < specs.Size(); i++) {
				if (i > 0) sb.Append(", ");
				Expr(sb, specs.Get(i).GetExpression(), 0);
				if (specs.Get(i).IsDescending()) sb.Append(" DESC");
			}
		}

		/// <summary>
		/// This array is indexed by the numeric value of JoinType, so its order must follow that
		/// enum. COMMA is written separately as ", ".
		/// </summary>
		private static readonly string[] JoinWords = { "INNER JOIN", "LEFT JOIN", "RIGHT JOIN", "FULL JOIN", "CROSS JOIN", "NATURAL JOIN", "," };

		private void Table(StringBuilder sb, SqlTable t) {
			SqlJoin join = t as SqlJoin;
			if (join != null) {
				Table(sb, join.GetLeft());
				sb.Append(join.GetJoinType() == JoinType.COMMA ? ", " : " " + JoinWords[(int)join.GetJoinType()] + " ");
				// Only a join on the right is parenthesised. A left-deep chain reads correctly
				// without parentheses, but a right-nested one keeps its grouping only inside them:
				// a INNER JOIN (b INNER JOIN c ON ...) ON ...
				bool nested = join.GetRight() is SqlJoin;
				if (nested) sb.Append('(');
				Table(sb, join.GetRight());
				if (nested) sb.Append(')');
				if (join.GetCondition() != null) {
					sb.Append(" ON ");
					Expr(sb, join.GetCondition(), 0);
				}
				return;
			}
			if (t.GetQuery() != null) {
				sb.Append('(');
				Select(sb, t.GetQuery());
				sb.Append(')');
			} else {
				QualifiedName(sb, t);
			}
			if (t.GetAlias() != null) sb.Append(" AS ").Append(options.QuoteIdentifier(t.GetAlias()));
		}

		private void QualifiedName(StringBuilder sb, SqlTable t) {
			if (t.GetCatalog() != null) sb.Append(options.QuoteIdentifier(t.GetCatalog())).Append('.');
			// A catalog forces a schema part even when the schema is null, so catalog db with
			// table t gives [db].[].[t].
			if (t.GetSchema() != null || t.GetCatalog() != null) sb.Append(options.QuoteIdentifier(t.GetSchema() ?? "")).Append('.');
			sb.Append(options.QuoteIdentifier(t.GetName() ?? ""));
		}

		// A column is qualified by its table's alias when it has one, else by the table name.
		private void Qualifier(StringBuilder sb, SqlTable t) {
			// With no table the column is written bare, with no qualifier.
			if (t == null) return;
			if (t.GetAlias() != null) sb.Append(options.QuoteIdentifier(t.GetAlias()));
			else QualifiedName(sb, t);
			sb.Append('.');
		}

		/// <summary>
		/// The scale runs OR 1, AND 2, NOT 3, predicates 4, other binary operators 5, + and - 6, *
		/// / % 7, unary 8, and 9 for everything else. A general column that wraps a value
		/// expression takes its inner expression's rank, so the parenthesis decision is made one
		/// level up.
		/// </summary>
		private static int Precedence(SqlExpression e) {
			if (e is SqlLogicalCriteria) return ((SqlLogicalCriteria)e).GetOperator() == SqlLogicalType.OR ? 1 : 2;
			if (e is SqlNotCriteria) return 3;
			if (e is SqlComparisonCriteria || e is SqlInCriteria || e is SqlBetweenCriteria || e is SqlIsNullCriteria) return 4;
			SqlOperationExpression op = e as SqlOperationExpression;
			if (op != null) {
				if (op.IsUnary()) return 8;
				switch (op.GetOperator()) {
					case SqlOperationType.PLUS:
					case SqlOperationType.MINUS: return 6;
					case SqlOperationType.MULTIPLY:
					case SqlOperationType.DIVIDE:
					case SqlOperationType.MODULUS: return 7;
					default: return 5;
				}
			}
			SqlGeneralColumn g = e as SqlGeneralColumn;
			if (g != null && g.GetValueExpr() != null) return Precedence(g.GetValueExpr());
			return 9;
		}

		/// <summary>
		/// Both tables are indexed by the numeric value of their operator enum, so their order must
		/// follow SqlOperationType and the comparison operator enum.
		/// </summary>
		private static readonly string[] OperatorText = { "||", "+", "-", "*", "/", "%", "&", "|", "^" };
		private static readonly string[] ComparisonText = { "=", "<>", "<", "<=", ">", ">=", "LIKE", "NOT LIKE" };

		// Writes e, in parentheses when it binds less tightly than minPrecedence.
		private void Expr(StringBuilder sb, SqlExpression e, int minPrecedence) {
			int prec = Precedence(e);
			// The left operand is written with minimum prec and the right with prec + 1, which
			// makes operators left-associative. For (a - b) - c, the left MINUS has 6, which is
			// not below 6, giving "a - b - c". For a - (b - c), the right MINUS has 6, which is
			// below 7, so it is wrapped.
			bool paren = prec < minPrecedence;
			if (paren) sb.Append('(');
			if (e is SqlLogicalCriteria) {
				SqlLogicalCriteria l = (SqlLogicalCriteria)e;
				Expr(sb, l.GetLeft(), prec);
				sb.Append(l.GetOperator() == SqlLogicalType.OR ? " OR " : " AND ");
				// An OR under an AND has rank 1, below 2, so it comes out as "(x OR y) AND z".
				Expr(sb, l.GetRight(), prec + 1);
			} else if (e is SqlNotCriteria) {
				sb.Append("NOT ");
				// Minimum 3 wraps an AND or OR operand but not a predicate, giving NOT (a OR b)
				// but NOT a = 1.
				Expr(sb, ((SqlNotCriteria)e).GetInner(), 3);
			} else if (e is SqlComparisonCriteria) {
				SqlComparisonCriteria c = (SqlComparisonCriteria)e;
				// Minimum 5 leaves arithmetic bare on both sides but parenthesises logic or
				// another predicate used as an operand.
				Expr(sb, c.GetLeft(), 5);
				sb.Append(' ').Append(ComparisonText[(int)c.GetOperator()]).Append(' ');
				Expr(sb, c.GetRight(), 5);
			} else if (e is SqlInCriteria) {
				SqlInCriteria c = (SqlInCriteria)e;
				Expr(sb, c.GetExpression(), 5);
				sb.Append(c.IsNot() ? " NOT IN (" : " IN (");
				if (c.GetQuery() != null) Select(sb, c.GetQuery());
				else List(sb, c.GetValues());
				sb.Append(')');
			} else if (e is SqlBetweenCriteria) {
				SqlBetweenCriteria c = (SqlBetweenCriteria)e;
				Expr(sb, c.GetExpression(), 5);
				sb.Append(c.IsNot() ? " NOT BETWEEN " : " BETWEEN ");
				Expr(sb, c.GetLow(), 5);
				sb.Append(" AND ");
				Expr(sb, c.GetHigh(), 5);
			} else if (e is SqlIsNullCriteria) {
				Expr(sb, ((SqlIsNullCriteria)e).GetExpression(), 5);
				sb.Append(((SqlIsNullCriteria)e).IsNot() ? " IS NOT NULL" : " IS NULL");
			} else if (e is SqlExistsCriteria) {
				sb.Append("EXISTS (");
				Select(sb, ((SqlExistsCriteria)e).GetQuery());
				sb.Append(')');
			} else if (e is SqlOperationExpression) {
				SqlOperationExpression o = (SqlOperationExpression)e;
				if (o.IsUnary()) {
					// Its operand is written with minimum 8, or with 10 when it is itself unary or
					// a constant whose text starts with "-". Those then rank below 10 and are
					// wrapped, giving -(-5) instead of --5, which SQL would read as the start of a
					// comment.
					sb.Append(o.GetOperator() == SqlOperationType.PLUS ? "+" : "-");
					SqlConstantColumn k = o.GetRight() as SqlConstantColumn;
					bool wrap = o.GetRight() is SqlOperationExpression && ((SqlOperationExpression)o.GetRight()).IsUnary()
						|| k != null && k.GetValue().GetValueAsString("").StartsWith("-", StringComparison.Ordinal);
					Expr(sb, o.GetRight(), wrap ? 10 : 8);
				} else {
					Expr(sb, o.GetLeft(), prec);
					sb.Append(' ').Append(OperatorText[(int)o.GetOperator()]).Append(' ');
					Expr(sb, o.GetRight(), prec + 1);
				}
			} else if (e is SqlConstantColumn) {
				Constant(sb, ((SqlConstantColumn)e).GetValue());
			} else if (e is SqlWildcardColumn) {
				// This writes t.* when the column has a table, otherwise a bare *.
				Qualifier(sb, ((SqlColumn)e).GetTable());
				sb.Append('*');
			} else if (e is SqlFormulaColumn) {
				Formula(sb, (SqlFormulaColumn)e);
			} else if (e is SqlSubQueryColumn) {
				sb.Append('(');
				Select(sb, ((SqlSubQueryColumn)e).GetQuery());
				sb.Append(')');
			} else if (e is SqlCaseColumn) {
				SqlCaseColumn c = (SqlCaseColumn)e;
				sb.Append("CASE");
				if (c.GetInput() != null) {
					sb.Append(' ');
					Expr(sb, c.GetInput(), 0);
				}
				foreach (SqlCaseWhen w in c.GetWhens()) {
					sb.Append(" WHEN ");
					Expr(sb, w.GetCondition(), 0);
					sb.Append(" THEN ");
					Expr(sb, w.GetResult(), 0);
				}
				if (c.GetElse() != null) {
					sb.Append(" ELSE ");
					Expr(sb, c.GetElse(), 0);
				}
				sb.Append(" END");
			} else if (e is SqlGeneralColumn) {
				SqlGeneralColumn g = (SqlGeneralColumn)e;
				if (g.GetValueExpr() != null) {
					Expr(sb, g.GetValueExpr(), 0);
				} else {
					Qualifier(sb, g.GetTable());
					// The column name is always quoted and qualified by the table alias or name,
					// e.g. [x].[id].
					sb.Append(options.QuoteIdentifier(g.GetColumnName()));
				}
			} else {
				throw new NotSupportedException("Cannot build a " + e.GetType().Name + ".");
			}
			if (paren) sb.Append(')');
		}

		/// <summary>
		/// The function name is written unquoted, and DISTINCT goes inside the parentheses. In
		/// OVER, a space separates PARTITION BY and ORDER BY only when both are present, and when
		/// neither is present the result is OVER ().
		/// </summary>
		private void Formula(StringBuilder sb, SqlFormulaColumn f) {
			sb.Append(f.GetFunctionName()).Append('(');
			if (f.IsDistinct()) sb.Append("DISTINCT ");
			List(sb, f.GetParameters());
			sb.Append(')');
			SqlOverClause over = f.GetOverClause();
			if (over == null) return;
			sb.Append(" OVER (");
			if (over.GetPartitionBy().Size() > 0) {
				sb.Append("PARTITION BY ");
				List(sb, over.GetPartitionBy());
				if (over.GetOrderBy().Size() > 0) sb.Append(' ');
			}
			if (over.GetOrderBy().Size() > 0) {
				sb.Append("ORDER BY ");
				Order(sb, over.GetOrderBy());
			}
			sb.Append(')');
		}

		/// <summary>
		/// NULL is written as the keyword, and numbers and parameters as their raw text. Booleans
		/// become TRUE or FALSE through ParseBool. Anything else is single-quoted with embedded
		/// quotes doubled, so O'Brien becomes 'O''Brien'.
		/// </summary>
		private static void Constant(StringBuilder sb, SqlValue v) {
			switch (v.GetValueType()) {
				case SqlValueType.NULL: sb.Append("NULL"); break;
				case SqlValueType.NUMBER:
				case SqlValueType.PARAMETER: sb.Append(v.GetValueAsString("")); break;
				case SqlValueType.BOOLEAN: sb.Append(SqlValue.ParseBool(v.GetValueAsString("")) ? "TRUE" : "FALSE"); break;
				default: sb.Append('\'').Append(v.GetValueAsString("").Replace("'", "''")).Append('\''); break;
			}
		}
	}
}
