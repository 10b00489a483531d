// SqlParser: recursive-descent parser from SQL text to the statement tree.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace EvdeFen.Sql {
	public class SqlParser {
		/// <summary>
		/// Reserved words cannot be bare identifiers, though quoting them ([select] or "select")
		/// still allows them. Matching ignores case.
		/// </summary>
		private static readonly HashSet<string> Reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
			"SELECT", "FROM", "WHERE", "GROUP", "BY", "HAVING", "ORDER", "LIMIT", "OFFSET", "JOIN", "INNER", "LEFT", "RIGHT", "FULL",
			"OUTER", "CROSS", "NATURAL", "ON", "UNION", "AND", "OR", "NOT", "AS", "ASC", "DESC", "IN", "IS", "NULL", "LIKE", "BETWEEN",
			"EXISTS", "CASE", "WHEN", "THEN", "ELSE", "END", "SET", "VALUES", "INTO", "TOP", "DISTINCT", "ALL", "OVER", "PARTITION",
			"TRUE", "FALSE", "INSERT", "UPDATE", "DELETE", "EXEC", "EXECUTE"
		};
		/// <summary>
		/// These are accepted without parentheses and become argument-less formulas.
		/// </summary>
		private static readonly string[] NiladicFunctions = { "CURRENT_TIMESTAMP", "CURRENT_DATE", "CURRENT_TIME" };

		// Set instead of throwing when the text does not parse; GetStatement() then throws it.
		public Exception failedParseException;
		/// <summary>
		/// statement is null after a failed parse.
		/// </summary>
		private SqlStatement statement;
		/// <summary>
		/// tokens and tokenIndex are live only during the string constructor. tokens is dropped
		/// afterwards, so no further parsing can happen on this instance.
		/// </summary>
		private List<Token> tokens;
		private int tokenIndex;

		/// <summary>
		/// Wraps a tree that is already built. failedParseException stays null, so GetStatement
		/// returns the tree.
		/// </summary>
		public SqlParser(SqlStatement statement) { this.statement = statement; }

		// Parses one statement; a trailing ';' is allowed.
		public SqlParser(string sql) {
			// Only SqlParseException is captured; any other exception leaves the constructor.
			try {
				tokens = SqlLexer.Tokenize(sql ?? "");
				// Text with only whitespace or comments is rejected as empty at position 0.
				if (Peek().Kind == TokenKind.End) throw new SqlParseException("Empty statement.", 0);
				statement = ParseStatement();
				// One trailing ';' is consumed. Anything after it, including a second statement,
				// fails as Unexpected.
				AcceptOp(";");
				if (Peek().Kind != TokenKind.End) throw Error("Unexpected");
			} catch (SqlParseException e) {
				failedParseException = e;
				statement = null;
			}
			tokens = null;
		}

		// One parser per ';'-separated statement; blank or comment-only pieces are skipped.
		public static SqlParser[] ParseAll(string sql) {
			List<SqlParser> result = new List<SqlParser>();
			foreach (string piece in SqlLexer.Split(sql ?? "")) {
				try {
					// A piece whose only token is End is blank and is skipped. If tokenizing
					// throws, the piece is still parsed, so the new parser records the same lexer
					// error.
					if (SqlLexer.Tokenize(piece).Count == 1) continue;
				} catch (SqlParseException) {
				}
				result.Add(new SqlParser(piece));
			}
			return result.ToArray();
		}

		/// <summary>
		/// Throws the stored parse error on every call.
		/// </summary>
		public SqlStatement GetStatement() {
			if (failedParseException != null) throw failedParseException;
			return statement;
		}

		/// <summary>
		/// Lookahead past the end clamps to the End token, so Peek(1) at the last token returns End
		/// instead of failing.
		/// </summary>
		private Token Peek(int k = 0) { return tokens[Math.Min(tokenIndex + k, tokens.Count - 1)]; }
		private bool IsKw(string kw, int k = 0) { Token t = Peek(k); return t.Kind == TokenKind.Word && t.Text.Equals(kw, StringComparison.OrdinalIgnoreCase); }
		private bool IsOp(string op, int k = 0) { Token t = Peek(k); return t.Kind == TokenKind.Op && t.Text == op; }

		private bool AcceptKw(string kw) {
			if (!IsKw(kw)) return false;
			tokenIndex++;
			return true;
		}

		private bool AcceptOp(string op) {
			if (!IsOp(op)) return false;
			tokenIndex++;
			return true;
		}

		private void ExpectKw(string kw) { if (!AcceptKw(kw)) throw Error("Expected " + kw + " but found"); }
		private void ExpectOp(string op) { if (!AcceptOp(op)) throw Error("Expected '" + op + "' but found"); }

		/// <summary>
		/// Builds an error that points at the current token, such as: Expected ')' but found 'FROM'
		/// at position 17.
		/// </summary>
		private SqlParseException Error(string message) {
			Token t = Peek();
			string near = t.Kind == TokenKind.End ? "end of statement" : "'" + t.Text + "'";
			return new SqlParseException(message + " " + near + " at position " + t.Pos + ".", t.Pos);
		}

		/// <summary>
		/// A quoted identifier is always accepted, even when its text is a reserved word.
		/// </summary>
		private bool IsIdentifier(int k = 0) {
			Token t = Peek(k);
			return t.Kind == TokenKind.QuotedId || (t.Kind == TokenKind.Word && !Reserved.Contains(t.Text));
		}

		private string ParseIdentifier() {
			if (!IsIdentifier()) throw Error("Expected an identifier but found");
			return tokens[tokenIndex++].Text;
		}

		/// <summary>
		/// NumberStyles.None accepts only plain digits, so 1.5, 1e3 and values above int.MaxValue
		/// are rejected.
		/// </summary>
		private int ParseInt() {
			Token t = Peek();
			int value;
			if (t.Kind != TokenKind.Number || !int.TryParse(t.Text, NumberStyles.None, CultureInfo.InvariantCulture, out value)) throw Error("Expected an integer but found");
			tokenIndex++;
			return value;
		}

		/// <summary>
		/// Without AS, any following non-reserved word becomes the alias, so in SELECT a b, b is
		/// a's alias. A reserved word such as FROM ends the item instead.
		/// </summary>
		private string ParseOptionalAlias() {
			if (AcceptKw("AS")) return ParseIdentifier();
			return IsIdentifier() ? ParseIdentifier() : null;
		}

		/// <summary>
		/// SELECT is checked without consuming it because ParseSelect expects the keyword itself.
		/// The other statement parsers start after their keyword.
		/// </summary>
		private SqlStatement ParseStatement() {
			if (IsKw("SELECT")) return ParseSelect();
			if (AcceptKw("INSERT")) return ParseInsert();
			if (AcceptKw("UPDATE")) return ParseUpdate();
			if (AcceptKw("DELETE")) return ParseDelete();
			if (AcceptKw("EXEC") || AcceptKw("EXECUTE")) return ParseExec();
			throw Error("Unsupported statement starting with");
		}

		private SqlSelectStatement ParseSelect() {
			ExpectKw("SELECT");
			SqlSelectStatement s = new SqlSelectStatement();
			// ALL is consumed and has no effect.
			if (AcceptKw("DISTINCT")) s.SetDistinct(true);
			else AcceptKw("ALL");
			// TOP takes a plain integer with or without parentheses, as in TOP 5 or TOP (5).
			if (AcceptKw("TOP")) {
				bool paren = AcceptOp("(");
				s.SetTop(ParseInt());
				if (paren) ExpectOp(")");
			}
			do {
				SqlExpression e = ParseExpr();
				// Expressions that are not columns, such as criteria, are wrapped so every select
				// item is a SqlColumn. A wildcard takes no alias, so in SELECT * x the x is left
				// over and later fails as unexpected.
				SqlColumn column = e as SqlColumn ?? new SqlGeneralColumn(null, null, null, e);
				if (!(column is SqlWildcardColumn)) column.SetAlias(ParseOptionalAlias());
				s.GetColumns().Add(column);
			} while (AcceptOp(","));
			if (AcceptKw("FROM")) s.SetTable(ParseTableRef());
			if (AcceptKw("WHERE")) s.SetCriteria(ParseExpr());
			if (AcceptKw("GROUP")) {
				ExpectKw("BY");
				// GROUP BY () is the empty grouping set: an unnamed formula without arguments.
				if (IsOp("(") && IsOp(")", 1)) {
					// Both parentheses are consumed here.
					tokenIndex += 2;
					s.GetGroupBy().Add(new SqlFormulaColumn("", null, null, null));
				} else s.SetGroupBy(ParseExprList());
			}
			if (AcceptKw("HAVING")) s.SetHaving(ParseExpr());
			if (AcceptKw("ORDER")) {
				ExpectKw("BY");
				s.SetOrderBy(ParseOrderList());
			}
			// LIMIT n, m is read as offset n and then limit m, so LIMIT 10, 5 skips 10 rows and
			// returns 5. A following OFFSET clause overwrites the offset.
			if (AcceptKw("LIMIT")) {
				int n = ParseInt();
				if (AcceptOp(",")) {
					s.SetOffset(n);
					n = ParseInt();
				}
				s.SetLimit(n);
			}
			if (AcceptKw("OFFSET")) s.SetOffset(ParseInt());
			return s;
		}

		private SqlCollection<SqlExpression> ParseExprList() {
			SqlCollection<SqlExpression> list = new SqlCollection<SqlExpression>();
			do {
				list.Add(ParseExpr());
			} while (AcceptOp(","));
			return list;
		}

		private SqlCollection<SqlOrderSpec> ParseOrderList() {
			SqlCollection<SqlOrderSpec> list = new SqlCollection<SqlOrderSpec>();
			do {
				SqlExpression e = ParseExpr();
				bool desc = AcceptKw("DESC");
				if (!desc) AcceptKw("ASC");
				list.Add(new SqlOrderSpec(e, desc));
			} while (AcceptOp(","));
			return list;
		}

		/// <summary>
		/// Joins nest to the left: a, b JOIN c ON x gives Join(Join(a, b, COMMA), c, INNER, x).
		/// </summary>
		private SqlTable ParseTableRef() {
			SqlTable left = ParseTableFactor();
			while (true) {
				JoinType type;
				if (AcceptOp(",")) {
					left = new SqlJoin(left, ParseTableFactor(), JoinType.COMMA, null);
					continue;
				}
				if (AcceptKw("CROSS")) type = JoinType.CROSS;
				else if (AcceptKw("NATURAL")) type = JoinType.NATURAL;
				else if (AcceptKw("INNER")) type = JoinType.INNER;
				else if (AcceptKw("LEFT")) type = JoinType.LEFT;
				else if (AcceptKw("RIGHT")) type = JoinType.RIGHT;
				else if (AcceptKw("FULL")) type = JoinType.FULL;
				else if (IsKw("JOIN")) type = JoinType.INNER;
				else break;
				// OUTER is optional and is accepted only after LEFT, RIGHT or FULL. A bare JOIN
				// was only peeked, so ExpectKw consumes it.
				if (type == JoinType.LEFT || type == JoinType.RIGHT || type == JoinType.FULL) AcceptKw("OUTER");
				ExpectKw("JOIN");
				SqlTable right = ParseTableFactor();
				SqlExpression condition = null;
				// ON is optional for the other join types, and a missing ON gives a null
				// condition. After CROSS or NATURAL an ON is not consumed, so it ends the table
				// list and later fails as unexpected.
				if (type != JoinType.CROSS && type != JoinType.NATURAL && AcceptKw("ON")) condition = ParseExpr();
				left = new SqlJoin(left, right, type, condition);
			}
			return left;
		}

		private SqlTable ParseTableFactor() {
			// A parenthesized SELECT becomes a derived table with an optional alias. Any other
			// parenthesized content is a nested join tree, returned without an alias.
			if (AcceptOp("(")) {
				if (IsKw("SELECT")) {
					SqlSelectStatement query = ParseSelect();
					ExpectOp(")");
					return new SqlTable(query, ParseOptionalAlias());
				}
				SqlTable nested = ParseTableRef();
				ExpectOp(")");
				return nested;
			}
			SqlTable t = ParseTableName();
			t.SetAlias(ParseOptionalAlias());
			return t;
		}

		private SqlTable ParseTableName() {
			List<string> parts = new List<string> { ParseIdentifier() };
			while (AcceptOp(".")) parts.Add(ParseIdentifier());
			return TableFromParts(parts);
		}

		/// <summary>
		/// Parts are filled from the right. The last part is always the third argument, two parts
		/// fill the second and third, and three parts fill all three. More than three is an error.
		/// </summary>
		private SqlTable TableFromParts(List<string> parts) {
			if (parts.Count > 3) throw Error("Too many name parts before");
			int n = parts.Count;
			return new SqlTable(n > 2 ? parts[n - 3] : null, n > 1 ? parts[n - 2] : null, parts[n - 1], null);
		}

		private SqlXsertStatement ParseInsert() {
			ExpectKw("INTO");
			SqlXsertStatement s = new SqlXsertStatement();
			s.SetTable(ParseTableName());
			if (AcceptOp("(")) {
				do {
					s.GetColumns().Add(new SqlGeneralColumn(null, ParseIdentifier(), null, null));
				} while (AcceptOp(","));
				ExpectOp(")");
			}
			ExpectKw("VALUES");
			ExpectOp("(");
			s.SetValues(ParseExprList());
			ExpectOp(")");
			// An explicit column list must match the value count, but without a list any number of
			// values is accepted. The error position is that of the token after the closing ')'.
			if (s.GetColumns().Size() > 0 && s.GetColumns().Size() != s.GetValues().Size())
				throw new SqlParseException("The number of columns does not match the number of values.", Peek().Pos);
			return s;
		}

		private SqlUpdateStatement ParseUpdate() {
			SqlUpdateStatement s = new SqlUpdateStatement();
			SqlTable t = ParseTableName();
			t.SetAlias(ParseOptionalAlias());
			s.SetTable(t);
			ExpectKw("SET");
			do {
				// Each target is parsed as a primary, so it cannot be a larger expression. It must
				// be a plain or qualified column, not * or t.*.
				SqlColumn target = ParsePrimary() as SqlGeneralColumn;
				if (target == null || target is SqlWildcardColumn) throw Error("Expected a column before");
				ExpectOp("=");
				s.GetColumns().Add(target);
				s.GetValues().Add(ParseExpr());
			} while (AcceptOp(","));
			if (AcceptKw("WHERE")) s.SetCriteria(ParseExpr());
			return s;
		}

		private SqlDeleteStatement ParseDelete() {
			ExpectKw("FROM");
			SqlDeleteStatement s = new SqlDeleteStatement();
			SqlTable t = ParseTableName();
			t.SetAlias(ParseOptionalAlias());
			s.SetTable(t);
			if (AcceptKw("WHERE")) s.SetCriteria(ParseExpr());
			return s;
		}

		private SqlExecStatement ParseExec() {
			SqlExecStatement s = new SqlExecStatement();
			s.SetTable(ParseTableName());
			// EXEC with no arguments ends at End or ';'.
			if (Peek().Kind == TokenKind.End || IsOp(";")) return s;
			do {
				Token t = Peek();
				// An argument is named when a parameter, word or quoted name is followed by '='.
				// @id = 5 gives the name id with the parameter flag set, while id = 5 gives the
				// name id with the flag clear.
				bool named = IsOp("=", 1) && (t.Kind == TokenKind.Param || t.Kind == TokenKind.Word || t.Kind == TokenKind.QuotedId);
				if (named) tokenIndex += 2;
				string name = !named ? null : t.Kind == TokenKind.Param ? t.Text.Substring(1) : t.Text;
				s.GetParameters().Add(new SqlExecParameter(name, named && t.Kind == TokenKind.Param, ParseExpr()));
			} while (AcceptOp(","));
			return s;
		}

		// Precedence, lowest first: OR, AND, NOT, predicates, || & | ^, + -, * / %, unary, primary.
		private SqlExpression ParseExpr() {
			SqlExpression left = ParseAnd();
			while (AcceptKw("OR")) left = new SqlLogicalCriteria(SqlLogicalType.OR, left, ParseAnd());
			return left;
		}

		private SqlExpression ParseAnd() {
			SqlExpression left = ParseNot();
			while (AcceptKw("AND")) left = new SqlLogicalCriteria(SqlLogicalType.AND, left, ParseNot());
			return left;
		}

		private SqlExpression ParseNot() {
			// NOT binds looser than comparisons, so NOT a = b means NOT (a = b).
			if (AcceptKw("NOT")) return new SqlNotCriteria(ParseNot());
			return ParsePredicate();
		}

		/// <summary>
		/// The two arrays correspond index by index, and both &lt;&gt; and != map to NOT_EQUAL.
		/// </summary>
		private static readonly string[] ComparisonOps = { "=", "<>", "!=", "<", "<=", ">", ">=" };
		private static readonly SqlComparisonType[] ComparisonTypes = {
			SqlComparisonType.EQUAL, SqlComparisonType.NOT_EQUAL, SqlComparisonType.NOT_EQUAL, SqlComparisonType.LESS,
			SqlComparisonType.LESS_EQUAL, SqlComparisonType.GREATER, SqlComparisonType.GREATER_EQUAL
		};

		/// <summary>
		/// At most one predicate is read per call, so in a = b = c the second '=' is left
		/// unconsumed and fails later.
		/// </summary>
		private SqlExpression ParsePredicate() {
			SqlExpression left = ParseConcat();
			Token t = Peek();
			int ci = t.Kind == TokenKind.Op ? Array.IndexOf(ComparisonOps, t.Text) : -1;
			if (ci >= 0) {
				tokenIndex++;
				return new SqlComparisonCriteria(left, ComparisonTypes[ci], ParseConcat());
			}
			// NOT is consumed here only when LIKE, IN or BETWEEN follows. IS NOT NULL reads its
			// NOT separately below.
			bool not = IsKw("NOT") && (IsKw("LIKE", 1) || IsKw("IN", 1) || IsKw("BETWEEN", 1));
			if (not) tokenIndex++;
			if (AcceptKw("LIKE")) return new SqlComparisonCriteria(left, not ? SqlComparisonType.NOT_LIKE : SqlComparisonType.LIKE, ParseConcat());
			if (AcceptKw("IN")) {
				ExpectOp("(");
				SqlCriteria result;
				if (IsKw("SELECT")) result = new SqlInCriteria(left, ParseSelect(), not);
				else result = new SqlInCriteria(left, ParseExprList(), not);
				ExpectOp(")");
				return result;
			}
			if (AcceptKw("BETWEEN")) {
				SqlExpression low = ParseConcat();
				ExpectKw("AND");
				// The bounds are parsed at the concatenation level, so the AND inside BETWEEN is
				// consumed here before ParseAnd can take it as a logical AND.
				return new SqlBetweenCriteria(left, low, ParseConcat(), not);
			}
			if (AcceptKw("IS")) {
				bool isNot = AcceptKw("NOT");
				ExpectKw("NULL");
				return new SqlIsNullCriteria(left, isNot);
			}
			return left;
		}

		/// <summary>
		/// ||, &amp;, | and ^ share one level, bind left to right, and bind looser than + and -, so
		/// a || b + c is a || (b + c).
		/// </summary>
		private SqlExpression ParseConcat() {
			SqlExpression left = ParseAdditive();
			while (true) {
				SqlOperationType op;
				if (AcceptOp("||")) op = SqlOperationType.CONCAT;
				else if (AcceptOp("&")) op = SqlOperationType.BitwiseAND;
				else if (AcceptOp("|")) op = SqlOperationType.BitwiseOR;
				else if (AcceptOp("^")) op = SqlOperationType.BitwiseXOR;
				else return left;
				left = new SqlOperationExpression(op, left, ParseAdditive());
			}
		}

		private SqlExpression ParseAdditive() {
			SqlExpression left = ParseMultiplicative();
			while (true) {
				SqlOperationType op;
				if (AcceptOp("+")) op = SqlOperationType.PLUS;
				else if (AcceptOp("-")) op = SqlOperationType.MINUS;
				else return left;
				left = new SqlOperationExpression(op, left, ParseMultiplicative());
			}
		}

		private SqlExpression ParseMultiplicative() {
			SqlExpression left = ParseUnary();
			while (true) {
				SqlOperationType op;
				if (AcceptOp("*")) op = SqlOperationType.MULTIPLY;
				else if (AcceptOp("/")) op = SqlOperationType.DIVIDE;
				else if (AcceptOp("%")) op = SqlOperationType.MODULUS;
				else return left;
				left = new SqlOperationExpression(op, left, ParseUnary());
			}
		}

		// A minus before a plain number literal folds into a negative literal.
		private SqlExpression ParseUnary() {
			if (AcceptOp("-")) {
				bool literal = Peek().Kind == TokenKind.Number;
				SqlExpression e = ParseUnary();
				// -5 becomes a constant with the text "-5" rather than a unary operation. -(5) is
				// not folded because the token after the minus is '('.
				if (literal && e is SqlConstantColumn) return new SqlConstantColumn(new SqlValue(SqlValueType.NUMBER, "-" + ((SqlConstantColumn)e).GetValue().GetValueAsString("")));
				return new SqlOperationExpression(SqlOperationType.MINUS, null, e);
			}
			// A unary plus leaves no node.
			if (AcceptOp("+")) return ParseUnary();
			return ParsePrimary();
		}

		private SqlExpression ParsePrimary() {
			Token t = Peek();
			switch (t.Kind) {
				case TokenKind.Number:
					tokenIndex++;
					return new SqlConstantColumn(new SqlValue(SqlValueType.NUMBER, t.Text));
				case TokenKind.String:
					tokenIndex++;
					return new SqlConstantColumn(new SqlValue(SqlValueType.STRING, t.Text));
				case TokenKind.Param:
					tokenIndex++;
					return new SqlConstantColumn(new SqlValue(SqlValueType.PARAMETER, t.Text));
				case TokenKind.Op:
					// A bare * becomes an unqualified wildcard, both in a select list and as
					// COUNT(*)'s argument.
					if (AcceptOp("*")) return new SqlWildcardColumn();
					if (AcceptOp("(")) {
						// A parenthesized SELECT is a scalar sub-query. Other parentheses only
						// group and leave no node of their own.
						SqlExpression e = IsKw("SELECT") ? new SqlSubQueryColumn(ParseSelect()) : ParseExpr();
						ExpectOp(")");
						return e;
					}
					break;
				case TokenKind.Word:
					string word = t.Text.ToUpperInvariant();
					// TRUE and FALSE are stored as lowercase text in a BOOLEAN value.
					if (word == "NULL" || word == "TRUE" || word == "FALSE") {
						tokenIndex++;
						return new SqlConstantColumn(word == "NULL" ? new SqlValue(SqlValueType.NULL, null) : new SqlValue(SqlValueType.BOOLEAN, word.ToLowerInvariant()));
					}
					if (AcceptKw("EXISTS")) {
						ExpectOp("(");
						SqlSelectStatement q = ParseSelect();
						ExpectOp(")");
						return new SqlExistsCriteria(q);
					}
					if (AcceptKw("CASE")) return ParseCase();
					// A name followed by '(' is a function call unless it is reserved. LEFT and
					// RIGHT are allowed here, so LEFT(s, 3) parses as a function.
					if (IsOp("(", 1) && (!Reserved.Contains(word) || word == "LEFT" || word == "RIGHT")) return ParseFunction();
					// Niladic names are matched after uppercasing but keep their written spelling
					// as the function name.
					if (Array.IndexOf(NiladicFunctions, word) >= 0) {
						tokenIndex++;
						return new SqlFormulaColumn(t.Text, null, null, null);
					}
					break;
			}
			// Otherwise this is a dotted name: up to three qualifier parts plus the column, or a
			// trailing .* for a qualified wildcard.
			if (!IsIdentifier()) throw Error("Unexpected");
			List<string> parts = new List<string> { ParseIdentifier() };
			while (AcceptOp(".")) {
				if (AcceptOp("*")) return new SqlWildcardColumn(TableFromParts(parts));
				parts.Add(ParseIdentifier());
			}
			string name = parts[parts.Count - 1];
			parts.RemoveAt(parts.Count - 1);
			// A one-part name has a null table.
			return new SqlGeneralColumn(parts.Count > 0 ? TableFromParts(parts) : null, name, null, null);
		}

		private SqlExpression ParseFunction() {
			// tokenIndex points at the name, and += 2 skips both the name and the '('.
			string name = tokens[tokenIndex].Text;
			tokenIndex += 2;
			SqlCollection<SqlExpression> args = new SqlCollection<SqlExpression>();
			// DISTINCT is read before the arguments. An empty argument list, as in f(), stays
			// empty.
			bool distinct = AcceptKw("DISTINCT");
			if (!IsOp(")")) args = ParseExprList();
			ExpectOp(")");
			SqlOverClause over = null;
			if (AcceptKw("OVER")) {
				// PARTITION BY must come before ORDER BY, and either may be omitted.
				ExpectOp("(");
				SqlCollection<SqlExpression> partition = null;
				SqlCollection<SqlOrderSpec> order = null;
				if (AcceptKw("PARTITION")) {
					ExpectKw("BY");
					partition = ParseExprList();
				}
				if (AcceptKw("ORDER")) {
					ExpectKw("BY");
					order = ParseOrderList();
				}
				ExpectOp(")");
				over = new SqlOverClause(partition, order);
			}
			SqlFormulaColumn f = new SqlFormulaColumn(name, null, args, over);
			f.SetDistinct(distinct);
			return f;
		}

		private SqlExpression ParseCase() {
			// With no input this is the searched form. Each WHEN expression is parsed in full, so
			// a simple CASE compares the input against whole expressions.
			SqlExpression input = IsKw("WHEN") ? null : ParseExpr();
			SqlCollection<SqlCaseWhen> whens = new SqlCollection<SqlCaseWhen>();
			while (AcceptKw("WHEN")) {
				SqlExpression condition = ParseExpr();
				ExpectKw("THEN");
				whens.Add(new SqlCaseWhen(condition, ParseExpr()));
			}
			// A CASE must have at least one WHEN.
			if (whens.Size() == 0) throw Error("Expected WHEN but found");
			SqlExpression elseExpr = AcceptKw("ELSE") ? ParseExpr() : null;
			ExpectKw("END");
			return new SqlCaseColumn(input, whens, elseExpr);
		}
	}
}
