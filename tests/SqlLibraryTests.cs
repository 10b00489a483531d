// Tests of the SQL library EvdeFen.Sql: parse, build back, batches, quoting and value arithmetic.
using System;
using EvdeFen.Sql;
using Xunit;

public class SqlLibraryTests
{
	/// <summary>
	/// GetStatement throws SqlParseException when parsing failed, so tests that expect bad input
	/// read failedParseException instead.
	/// </summary>
	static SqlStatement Parse(string sql) => new SqlParser(sql).GetStatement();

	// Builds with the default builder and checks that the text parses back to the same tree.
	static string RoundTrip(string sql)
	{
		string built = Parse(sql).ToString();
		Assert.Equal(built, Parse(built).ToString());
		return built;
	}

	[Fact]
	public void SelectWithJoinsSubQueryAndClausesRoundTrips()
	{
		// The input mixes double-quoted, bracketed (with an escaped "]]") and three-part names, a
		// derived table, a comma join and every clause. One round trip therefore covers most of
		// the builder.
		string sql = "select distinct f.title t, count(*), \"Feed\".[a]]b] from cat.dbo.feed f left outer join (select id from items where x is not null) as i on f.id = i.id, other o "
			+ "where f.x in (1, 2) and not f.y like 'a''%' or exists (select 1 from z) group by f.title having count(*) > 1 order by t desc, 2 limit 10 offset 5";
		// The built text puts identifiers in brackets, writes keywords in uppercase, adds AS to
		// implicit aliases and shortens LEFT OUTER to LEFT, while function names keep their case.
		Assert.Equal("SELECT DISTINCT [f].[title] AS [t], count(*), [Feed].[a]]b] FROM [cat].[dbo].[feed] AS [f] LEFT JOIN (SELECT [id] FROM [items] WHERE [x] IS NOT NULL) AS [i] ON [f].[id] = [i].[id], [other] AS [o] "
			+ "WHERE [f].[x] IN (1, 2) AND NOT [f].[y] LIKE 'a''%' OR EXISTS (SELECT 1 FROM [z]) GROUP BY [f].[title] HAVING count(*) > 1 ORDER BY [t] DESC, 2 LIMIT 10 OFFSET 5", RoundTrip(sql));
		var s = (SqlSelectStatement)Parse(sql);
		// The comma join is the root and the LEFT join is its left child, so joins nest to the
		// left in source order.
		var comma = (SqlJoin)s.GetTable();
		Assert.Equal(JoinType.COMMA, comma.GetJoinType());
		Assert.Equal(JoinType.LEFT, ((SqlJoin)comma.GetLeft()).GetJoinType());
		var tables = s.GetTables();
		// Three tables are listed: the first is the named source table with its catalog, and the
		// second is expected not to be a source table.
		Assert.Equal(3, tables.Size());
		Assert.Equal("cat", tables.Get(0).GetCatalog());
		Assert.True(tables.Get(0).IsSourceTable());
		Assert.False(tables.Get(1).IsSourceTable());
		// AND binds tighter than OR, so the root of the criteria is OR.
		Assert.Equal(SqlLogicalType.OR, ((SqlLogicalCriteria)s.GetCriteria()).GetOperator());
		Assert.Equal(10, s.GetLimit());
		Assert.Equal(5, s.GetOffset());
		Assert.True(s.GetOrderBy().Get(0).IsDescending());
		// count(*) parses to a formula whose single parameter is a wildcard column.
		Assert.IsType<SqlWildcardColumn>(((SqlFormulaColumn)s.GetColumns().Get(1)).GetParameters().Get(0));
	}

	[Fact]
	public void LimitComesFromLimitOrTopAndIsMinusOneWithoutEither()
	{
		// Without LIMIT or TOP the limit is -1. The "LIMIT offset, count" form is rebuilt as LIMIT
		// count OFFSET offset, so "LIMIT 4, 3" becomes LIMIT 3 OFFSET 4.
		Assert.Equal(-1, ((SqlSelectStatement)Parse("SELECT * FROM t")).GetLimit());
		Assert.Equal(7, ((SqlSelectStatement)Parse("SELECT TOP 7 * FROM t")).GetLimit());
		Assert.Equal("SELECT * FROM [t] LIMIT 3 OFFSET 4", RoundTrip("SELECT * FROM t LIMIT 4, 3"));
	}

	[Fact]
	public void ExpressionsKeepPrecedenceAndLiterals()
	{
		// Parentheses are kept only where precedence or non-associative subtraction needs them. "-
		// -5" becomes -(-5), != becomes <>, and lowercase literals are written in uppercase.
		Assert.Equal("SELECT ([a] + [b]) * [c], [a] - ([b] - [c]), -(-5), [x] || 'it''s' AS [s], @p, NULL, TRUE, 1.5E3, "
			+ "CASE WHEN [a] BETWEEN 1 AND 2 THEN 'x' ELSE [b] END, UPPER([t].*) FROM [t] WHERE NOT ([a] = 1 OR [b] <> 2) AND [c] NOT IN (SELECT [d] FROM [u])",
			RoundTrip("SELECT (a + b) * c, a - (b - c), - -5, x || 'it''s' s, @p, null, true, 1.5E3, case when a between 1 and 2 then 'x' else b end, UPPER(t.*) "
				+ "FROM t WHERE NOT (a = 1 OR b != 2) AND c NOT IN (SELECT d FROM u)"));
		// "-5" parses as one constant of long -5, a parameter name is stored without its @, and a
		// backquoted qualifier gives the table name.
		var cols = Parse("SELECT -5, @id, `q`.n FROM t").GetColumns();
		Assert.Equal(-5L, ((SqlConstantColumn)cols.Get(0)).GetValue().GetOriginalValue());
		Assert.Equal("id", ((SqlConstantColumn)cols.Get(1)).GetParameterName());
		Assert.Equal("q", cols.Get(2).GetTable().GetName());
	}

	[Fact]
	public void ModificationAndExecStatementsRoundTrip()
	{
		Assert.Equal("INSERT INTO [s].[t] ([a], [b]) VALUES (1, 'x')", RoundTrip("insert into s.t (a, b) values (1, 'x')"));
		Assert.Equal("UPDATE [t] SET [a] = [a] + 1, [b] = NULL WHERE [id] = @id", RoundTrip("update t set a = a + 1, b = null where id = @id"));
		Assert.Equal("DELETE FROM [t] WHERE [a] IS NULL", RoundTrip("delete from t where a is null"));
		// EXECUTE is shortened to EXEC. Named arguments keep or omit @ as written, and a
		// positional argument may follow them.
		Assert.Equal("EXEC [CreateSchema] TableName = 'News', @WriteToFile = FALSE, 3", RoundTrip("EXECUTE CreateSchema TableName='News', @WriteToFile=false, 3"));
		var exec = (SqlExecStatement)Parse("EXEC CreateSchema TableName='News', @WriteToFile=false");
		Assert.Equal("CreateSchema", exec.GetProcedureName());
		Assert.Equal("TableName", exec.GetParameters().Get(0).GetName());
		Assert.True(exec.GetParameters().Get(1).IsVariable());
		// For UPDATE, GetColumns returns the SET targets.
		Assert.Equal(2, Parse("UPDATE t SET a = 1, b = 2").GetColumns().Size());
		// The constructor does not throw; it records failures, and two columns with one value
		// counts as a failure.
		Assert.NotNull(new SqlParser("INSERT INTO t (a, b) VALUES (1)").failedParseException);
	}

	[Fact]
	public void ParseAllReturnsOneParserPerStatementAndMarksFailures()
	{
		// Splitting ignores semicolons inside strings and comments, drops empty and comment-only
		// pieces, and returns one parser per statement even when one of them fails.
		var parsers = SqlParser.ParseAll("SELECT 'a;b' FROM t; SELEC x FROM t; -- note\nDELETE FROM t;  ; -- end");
		Assert.Equal(3, parsers.Length);
		Assert.Null(parsers[0].failedParseException);
		Assert.Equal("SELECT 'a;b' FROM [t]", parsers[0].GetStatement().ToString());
		Assert.IsType<SqlParseException>(parsers[1].failedParseException);
		Assert.Throws<SqlParseException>(() => parsers[1].GetStatement());
		Assert.IsType<SqlDeleteStatement>(parsers[2].GetStatement());
		var bad = new SqlParser("SELECT a FROM t WHERE b = 'x");
		// 26 is the 0-based index of the opening quote of the unterminated string.
		Assert.Equal(26, ((SqlParseException)bad.failedParseException).GetPosition());
		// Tokens left over after a complete statement make the parse fail.
		Assert.NotNull(new SqlParser("SELECT a FROM t extra junk").failedParseException);
	}

	[Fact]
	public void QuotePatternAndDialectsChooseIdentifierQuotes()
	{
		var stmt = Parse("SELECT a FROM s.t");
		var b = SqlBuilder.CreateBuilder();
		// Build reads the options each time it is called, so changing the pattern after
		// SetStatement changes the next output, and "{0}" gives bare names.
		b.GetBuildOptions().SetIdentifierQuotePattern("\"{0}\"");
		b.SetStatement(stmt);
		Assert.Equal("SELECT \"a\" FROM \"s\".\"t\"", b.Build());
		b.GetBuildOptions().SetIdentifierQuotePattern("{0}");
		Assert.Equal("SELECT a FROM s.t", b.Build());
		var my = SqlBuilder.CreateBuilder("MySQL");
		my.SetStatement(stmt);
		Assert.Equal("SELECT `a` FROM `s`.`t`", my.Build());
		// An unknown dialect throws NotSupportedException.
		Assert.Throws<NotSupportedException>(() => SqlBuilder.CreateBuilder("COBOL"));
	}

	[Fact]
	public void NormalizationOptionTestsOnlyItsEnabledSteps()
	{
		// Only the given flags are on: AnnotateTableName turns on single-table name resolution,
		// and comma joins stay off.
		var o = new NormalizationOption(NormalizationOptions.AnnotateTableName, NormalizationOptions.Count_Distinct);
		Assert.True(o.NormalizeResolveSingleTableNames());
		Assert.True(o.NormalizeCountDistinct());
		Assert.False(o.NormalizeImplicitCommaJoin());
		var d = NormalizationOption.DEFAULT_NORMALIZATIONS;
		Assert.True(d.NormalizeImplicitCommaJoin() && d.NormalizeCriteriaInJoin() && d.NormalizeReplaceAliasInOrderBy());
		Assert.False(d.NormalizeFullOuterJoin() || d.NormalizedFunctionSubstitute() || d.NormalizeExpandAsterisk());
		// Config returns the builder, GetOption hands back the same instance that was stored, and
		// an option never set gives null.
		var options = new DbOptionBuilder().Config(DbOptions.NormalizationOptions, d);
		Assert.Same(d, options.GetOption(DbOptions.NormalizationOptions));
		Assert.Null(options.GetOption(DbOptions.ColumnOrder));
	}

	/// <summary>
	/// The left operand is converted only when it is not null. A null left makes a unary operation,
	/// so MINUS with null and 4 gives -4.
	/// </summary>
	static object Eval(SqlOperationType op, object l, object r) =>
		SqlOperationExpression.Evaluate(op, l == null ? null : SqlUtilities.GetSqlValueFromObject(l), SqlUtilities.GetSqlValueFromObject(r)).GetOriginalValue();

	[Fact]
	public void EvaluateDoesArithmeticConcatAndPropagatesNull()
	{
		Assert.Equal(7L, Eval(SqlOperationType.PLUS, 3, 4));
		// Exact division stays long (4 / 2 gives 2), and inexact division gives a double (5 / 2
		// gives 2.5).
		Assert.Equal(2.5, Eval(SqlOperationType.DIVIDE, 5, 2));
		Assert.Equal(2L, Eval(SqlOperationType.DIVIDE, 4, 2));
		Assert.Equal(1L, Eval(SqlOperationType.MODULUS, 7, 3));
		Assert.Equal(4.5, Eval(SqlOperationType.MULTIPLY, 1.5, 3));
		// PLUS with a string concatenates, CONCAT turns numbers into text, and a numeric string on
		// the left of MINUS is parsed.
		Assert.Equal("a1", Eval(SqlOperationType.PLUS, "a", 1));
		Assert.Equal("12", Eval(SqlOperationType.CONCAT, 1, 2));
		Assert.Equal(2L, Eval(SqlOperationType.MINUS, "5", 3));
		Assert.Equal(2L, Eval(SqlOperationType.BitwiseAND, 6, 3));
		Assert.Equal(-4L, Eval(SqlOperationType.MINUS, null, 4));
		// Adding a number to a date adds that many days.
		Assert.Equal(new DateTime(2020, 1, 3), Eval(SqlOperationType.PLUS, new DateTime(2020, 1, 1), 2));
		// A DBNull or NULL operand yields NULL. Division by zero throws here, unlike the MOD
		// function, and a string that does not parse throws FormatException.
		Assert.Null(Eval(SqlOperationType.PLUS, DBNull.Value, 1));
		Assert.Equal(SqlValueType.NULL, SqlOperationExpression.Evaluate(SqlOperationType.CONCAT, new SqlValue(SqlValueType.STRING, "a"), new SqlValue(SqlValueType.NULL, null)).GetValueType());
		Assert.Throws<DivideByZeroException>(() => Eval(SqlOperationType.DIVIDE, 1, 0));
		Assert.Throws<FormatException>(() => Eval(SqlOperationType.MINUS, "x", 1));
		// The value type is picked from the CLR type, so a long and a double get different type
		// codes.
		Assert.Equal(12, SqlUtilities.GetSqlValueFromObject(5000000000L).GetDataType());
		Assert.Equal(8, SqlUtilities.GetSqlValueFromObject(2.0).GetDataType());
	}
}
