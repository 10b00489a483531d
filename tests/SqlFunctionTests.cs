// Tests of the SQL scalar functions, called by name through the FunctionRegistry registry.
using System;
using System.IO;
using EvdeFen.Sql;
using rro230o;
using Xunit;

public class SqlFunctionTests
{
	/// <summary>
	/// F builds a fresh FunctionEvaluationContext on every call, so no state carries over between
	/// calls. Tests that need a shared context, such as the row counter, call Call directly with
	/// one context.
	/// </summary>
	static object F(string name, params object[] args) { return Call(new FunctionEvaluationContext(), name, args); }

	/// <summary>
	/// The lookup fails the test with the function name as its message before anything is
	/// evaluated. The tests look names up as both "upper" and "UPPER", so they expect the registry
	/// to ignore case.
	/// </summary>
	static object Call(FunctionEvaluationContext context, string name, params object[] args)
	{
		IFunction fn;
		Assert.True(FunctionRegistry.GetFunctions().TryGetValue(name, out fn), name);
		return fn.Evaluate(context, args);
	}

	/// <summary>
	/// Date functions return a DateTimeValue, which D converts to a DateTime for comparison. Any
	/// other result type throws InvalidCastException and fails the test.
	/// </summary>
	static DateTime D(object value) { return ((DateTimeValue)value).ToDateTime(); }

	[Fact]
	public void StringFunctions()
	{
		Assert.Equal("ABC", F("upper", "abc"));
		// The explicit object array is needed here: a bare null would bind to the params array
		// itself instead of passing one null argument.
		Assert.Null(F("UPPER", new object[] { null }));
		// CONCAT skips null arguments instead of turning the whole result into null.
		Assert.Equal("ab", F("CONCAT", "a", null, "b"));
		// CHARINDEX is 1-based and ignores case, so "B" is found at position 2 of "abc". With a
		// start position of 3 the search begins past the match and yields 0.
		Assert.Equal(2, F("CHARINDEX", "B", "abc"));
		Assert.Equal(0, F("CHARINDEX", "b", "abc", 3));
		// INDEXOF takes the text first and the search string second, the reverse of CHARINDEX, and
		// reports a miss as -1 instead of 0.
		Assert.Equal(-1, F("INDEXOF", "abc", "x"));
		Assert.Equal(3, F("LOCATE", "c", "abc"));
		// A start of 0 with length 3 returns only two characters, as if the window began one place
		// before the first character. Without a length the result runs to the end, so start 3
		// gives "cdef".
		Assert.Equal("ab", F("SUBSTRING", "abcdef", 0, 3));
		Assert.Equal("cdef", F("SUBSTRING", "abcdef", 3));
		// STUFF deletes 2 characters from position 2 ("bc") and inserts "XY". A start past the end
		// of the text (5 in a 4-character string) yields null.
		Assert.Equal("aXYd", F("STUFF", "abcd", 2, 2, "XY"));
		Assert.Null(F("STUFF", "abcd", 5, 1, "X"));
		// REPLACE matches "A" without regard to case but leaves the unmatched "B" as it was.
		Assert.Equal("xBx", F("REPLACE", "aBa", "A", "x"));
		// LEN does not count trailing spaces.
		Assert.Equal(2, F("LEN", "ab  "));
		Assert.Equal("R163", F("SOUNDEX", "Robert"));
		// "Ashcraft" gives A261, so an h between s and c does not separate them and they are coded
		// only once.
		Assert.Equal("A261", F("SOUNDEX", "Ashcraft"));
		// PATINDEX takes LIKE-style patterns with % and [ranges]. A pattern without a leading %
		// must match from the first character, so "[0-9]%" on "a1" gives 0.
		Assert.Equal(3, F("PATINDEX", "%ter%", "interesting"));
		Assert.Equal(3, F("PATINDEX", "%[0-9]%", "ab12"));
		Assert.Equal(0, F("PATINDEX", "[0-9]%", "a1"));
		Assert.Equal("[a]]b]", F("QUOTENAME", "a]b"));
		// STR right-aligns the value in the given width and rounds to the given decimals: 123.45
		// in width 6 with 1 decimal gives " 123.5". A number that does not fit (5 digits in width
		// 3) fills the width with asterisks.
		Assert.Equal(" 123.5", F("STR", 123.45, 6, 1));
		Assert.Equal("***", F("STR", 12345, 3));
		// After the mask character come the counts left visible at the start (0) and at the end
		// (4), so 12 of the 16 characters are masked.
		Assert.Equal("************3456", F("MASK", "1234567890123456", "*", 0, 4));
		// The part index is 1-based, and an index past the last part gives null.
		Assert.Equal("b", F("SPLIT", "a,b,c", ",", 2));
		Assert.Null(F("SPLIT", "a,b,c", ",", 4));
		// HASHBYTES returns raw bytes; the test turns them into uppercase hex by removing the
		// dashes from BitConverter output.
		Assert.Equal("900150983CD24FB0D6963F7D28E17F72", BitConverter.ToString((byte[])F("HASHBYTES", "MD5", "abc")).Replace("-", ""));
		Assert.Equal("1,234.50", F("FORMAT", 1234.5, "N2"));
		// A string argument that parses as a date is formatted with the date pattern.
		Assert.Equal("2024/03/05", F("FORMAT", "2024-03-05", "yyyy/MM/dd"));
		// HEX encodes the characters of a string but the numeric value of a number, so 255 gives
		// "FF".
		Assert.Equal("616263", F("HEX", "abc"));
		Assert.Equal("FF", F("HEX", 255));
		// CONTAINS ignores case and returns the integer 1 rather than a boolean.
		Assert.Equal(1, F("CONTAINS", "Feed", "EE"));
		Assert.Equal("  ", F("SPACE", 2));
		var ex = Assert.Throws<OperationException>(() => F("LEFT", "abc", -1));
		Assert.Contains("LEFT", ex.Message);
	}

	[Fact]
	public void MathFunctions()
	{
		Assert.Equal(5.0, F("ABS", -5));
		// Halves round up (2.675 gives 2.68). Negative digits round to the left of the point
		// (1249.5 gives 1200). A nonzero third argument truncates instead (2.679 gives 2.67).
		Assert.Equal(2.68, F("ROUND", 2.675, 2));
		Assert.Equal(1200.0, F("ROUND", 1249.5, -2));
		Assert.Equal(2.67, F("ROUND", 2.679, 2, 1));
		// TRUNC cuts toward zero, so -1.29 gives -1.2.
		Assert.Equal(-1.2, F("TRUNC", -1.29, 1));
		Assert.Equal(8.0, F("POWER", 2, 3));
		// Out-of-domain input gives null, not NaN; MOD by zero also gives null instead of
		// throwing.
		Assert.Null(F("SQRT", -1));
		// The second argument is the base, so this is log base 2 of 8. The result is compared to
		// 10 decimal places because dividing logarithms is not exact.
		Assert.Equal(3.0, (double)F("LOG", 8, 2), 10);
		Assert.Equal(1.0, F("MOD", 10, 3));
		Assert.Null(F("MOD", 10, 0));
		// Numeric strings are parsed, and DBNull is treated like null.
		Assert.Equal(3.0, F("CEIL", "2.1"));
		Assert.Equal(-1.0, F("SIGN", -0.5));
		Assert.Equal(Math.PI, F("PI"));
		// The same seed always yields the same value.
		Assert.Equal(F("RAND", 7), F("RAND", 7));
		Assert.Null(F("FLOOR", DBNull.Value));
	}

	[Fact]
	public void DateFunctions()
	{
		// Inputs that carry a zone or offset are converted to local time, so the expected values
		// go through LocalDateTime and the test passes in any time zone. A string without an
		// offset is kept as written.
		Assert.Equal(new DateTimeOffset(2003, 6, 10, 4, 0, 0, TimeSpan.Zero).LocalDateTime, DateTimeValue.Parse("Tue, 10 Jun 2003 04:00:00 GMT").ToDateTime());
		Assert.Equal(new DateTimeOffset(2024, 1, 15, 10, 0, 0, TimeSpan.FromHours(2)).LocalDateTime, DateTimeValue.Parse("2024-01-15T10:00:00+02:00").ToDateTime());
		Assert.Equal(new DateTime(2024, 1, 15, 10, 30, 0), DateTimeValue.Parse("2024-01-15 10:30:00").ToDateTime());
		// Adding a month to the 31st clamps to the last day of a leap February.
		Assert.Equal(new DateTime(2024, 2, 29), D(F("DATEADD", "month", 1, "2024-01-31")));
		// DATEDIFF counts boundaries crossed, not time elapsed. One day across a year end counts
		// as 1 year, across a month end as 1 month, and from Saturday to Sunday as 1 week.
		Assert.Equal(1, F("DATEDIFF", "year", "2023-12-31", "2024-01-01"));
		Assert.Equal(1, F("DATEDIFF", "month", "2024-01-31", "2024-02-01"));
		Assert.Equal(1, F("DATEDIFF", "week", "2024-01-06", "2024-01-07"));
		// "mi" means minutes, and an end before the start gives a negative result: 90 minutes back
		// gives -90.
		Assert.Equal(-90, F("DATEDIFF", "mi", "2024-01-01 01:30", "2024-01-01 00:00"));
		// The date is a Sunday, so day of week counts Sunday as 1. The early days of January may
		// still fall in ISO week 53 of the previous year.
		Assert.Equal(1, F("DATEPART", "dw", "2024-01-07"));
		Assert.Equal(53, F("DATEPART", "iso_week", "2021-01-03"));
		Assert.Equal("March", F("DATENAME", "month", "2024-03-05"));
		Assert.Equal(2024, F("EXTRACT", "YEAR", "2024-03-05"));
		Assert.Equal(2, F("QUARTER", "2024-05-10"));
		Assert.Equal(1, F("WEEK", "2024-01-06"));
		Assert.Equal(new DateTime(2024, 6, 30), D(F("LDQUARTER", "2024-05-10")));
		// Truncating a Wednesday to its week gives the Sunday before, so weeks start on Sunday.
		Assert.Equal(new DateTime(2024, 1, 7), D(F("FDWEEK", "2024-01-10")));
		Assert.Equal(new DateTime(2024, 2, 29), D(F("LDMONTH", "2024-02-10")));
		// STRTODATE accepts both %-codes and pattern letters. The pattern with Z carries an offset
		// and is compared in local time, and input that cannot be parsed gives null.
		Assert.Equal(new DateTime(2024, 3, 5), D(F("STRTODATE", "05,3,2024", "%d,%m,%Y")));
		Assert.Equal(new DateTimeOffset(2024, 3, 5, 10, 0, 0, TimeSpan.Zero).LocalDateTime, D(F("STRTODATE", "Tue, 05 Mar 2024 10:00:00 +0000", "EEE, dd MMM yyyy HH:mm:ss Z")));
		Assert.Null(F("STRTODATE", "x", "%Y"));
		// TO_DAYS and FROM_DAYS are checked as inverses on the same day number.
		Assert.Equal(733321, F("TO_DAYS", "2007-10-07"));
		Assert.Equal(new DateTime(2007, 10, 7), D(F("FROM_DAYS", 733321)));
		// The second argument is the day of the year, so day 32 is February 1.
		Assert.Equal(new DateTime(2011, 2, 1), D(F("MAKEDATE", 2011, 32)));
		Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(86400).LocalDateTime, D(F("FROM_UNIXTIME", 86400)));
		// A fraction of 5 at precision 1 means five tenths of a second, which is 500 ms.
		Assert.Equal(new TimeSpan(0, 10, 30, 15, 500), F("TIMEFROMPARTS", 10, 30, 15, 5, 1));
		// A null part yields null, while an impossible date such as February 30 throws.
		Assert.Null(F("DATEFROMPARTS", 2024, null, 1));
		Assert.Throws<OperationException>(() => F("DATEFROMPARTS", 2024, 2, 30));
		Assert.Equal(1, F("ISDATE", "Tue, 10 Jun 2003 04:00:00 GMT"));
		Assert.Equal(0, F("ISDATE", "not a date"));
		Assert.Equal("2024-03-05", F("DATE_FORMAT", "2024-03-05 10:00", "%Y-%m-%d"));
		// The lowercase pair uses ISO Monday weeks, so a Sunday that is the first of January
		// belongs to week 52 of the previous year.
		Assert.Equal("2024-01", F("DATE_FORMAT", "2024-01-01", "%X-%V"));
		Assert.Equal("2022-52", F("DATE_FORMAT", "2023-01-01", "%x-%v"));
		// Centuries are taken to start in years ending in 01, so the year 2000 truncates to 1901.
		Assert.Equal(new DateTime(1901, 1, 1), D(F("DATE_TRUNC", "2000-06-15", "CC")));
		Assert.Equal(new DateTime(2024, 3, 31), D(F("EOMONTH", "2024-03-05")));
		Assert.Throws<OperationException>(() => F("DATEPART", "fortnight", "2024-01-01"));
	}

	[Fact]
	public void JsonFunctions()
	{
		// The document holds a nested array, a string with an escaped quote and an object,
		// covering number, string and subtree extraction.
		const string json = "{\"a\":{\"b\":[1,2,3.5]},\"s\":\"x\\\"y\",\"o\":{\"k\":true}}";
		// Results come back as text. Numbers appear as written, strings are unescaped without
		// their quotes, objects and arrays are compact JSON, [*] gives the whole array and a
		// missing path gives null.
		Assert.Equal("2", F("JSON_EXTRACT", json, "$.a.b[1]"));
		Assert.Equal("x\"y", F("JSON_EXTRACT", json, "$.s"));
		Assert.Equal("{\"k\":true}", F("JSON_EXTRACT", json, "$['o']"));
		Assert.Equal("[1,2,3.5]", F("JSON_EXTRACT", json, "$.a.b[*]"));
		Assert.Null(F("JSON_EXTRACT", json, "$.missing"));
		// The aggregates read the numeric array at the path. JSON_AVG without a path applies to
		// the root.
		Assert.Equal(6.5, F("JSON_SUM", json, "$.a.b"));
		Assert.Equal(3.5, F("JSON_MAX", json, "$.a.b"));
		Assert.Equal(1.0, F("JSON_MIN", json, "$.a.b"));
		Assert.Equal(2.0, F("JSON_AVG", "[1,2,3]"));
		// JSON_COUNT counts every element, including strings and null.
		Assert.Equal(3, F("JSON_COUNT", "[1,\"a\",null]"));
		Assert.Equal("a\\\"b\\n", F("JSON_ESCAPE", "a\"b\n"));
		// Truncated JSON and a path that does not start with "$" both throw.
		Assert.Throws<OperationException>(() => F("JSON_EXTRACT", "{\"a\":", "$.a"));
		Assert.Throws<OperationException>(() => F("JSON_EXTRACT", json, "a.b"));
	}

	[Fact]
	public void XmlFunctions()
	{
		const string xml = "<feed xmlns:dc='http://purl.org/dc/elements/1.1/'><item id='1'><dc:creator>Ann</dc:creator></item><item id='2'/></feed>";
		// Several matches are joined with a space. Prefixes declared in the document can be used
		// in the path, a non-node result such as count is returned as text, and no match gives
		// null.
		Assert.Equal("1 2", F("XML_EXTRACT", xml, "/feed/item/@id"));
		Assert.Equal("Ann", F("XML_EXTRACT", xml, "//dc:creator"));
		Assert.Equal("2", F("XML_EXTRACT", xml, "count(//item)"));
		Assert.Null(F("XML_EXTRACT", xml, "//none"));
		Assert.Throws<OperationException>(() => F("XML_EXTRACT", "<a>", "/a"));
		// XML_ESCAPE escapes apostrophes as well as the other markup characters.
		Assert.Equal("&lt;a &amp; &apos;b&apos;&gt;", F("XML_ESCAPE", "<a & 'b'>"));
	}

	[Fact]
	public void OtherFunctions()
	{
		// "10" wins over 3 and 2.5, so values are compared as numbers, yet the argument comes back
		// unchanged as a string. A null argument is skipped.
		Assert.Equal("10", F("GREATEST", 3, "10", 2.5));
		Assert.Equal("A", F("LEAST", "b", "A", "c"));
		Assert.Equal(1, F("GREATEST", null, 1));
		// _ROW_NUMBER_ counts calls per context, with a separate count for each key argument. A
		// new context starts again at 1.
		var context = new FunctionEvaluationContext();
		Assert.Equal(1L, Call(context, "_ROW_NUMBER_"));
		Assert.Equal(2L, Call(context, "_ROW_NUMBER_"));
		Assert.Equal(1L, Call(context, "_ROW_NUMBER_", "a"));
		Assert.Equal(1L, Call(context, "_ROW_NUMBER_", "b"));
		Assert.Equal(2L, Call(context, "_ROW_NUMBER_", "a"));
		Assert.Equal(1L, Call(new FunctionEvaluationContext(), "_ROW_NUMBER_"));
		// The finally block deletes the temp file even when an assertion fails.
		string path = Path.GetTempFileName();
		File.WriteAllText(path, "12345");
		try {
			// FILESIZE is the byte count as a long, and a missing file gives null instead of
			// throwing.
			Assert.Equal(5L, F("FILESIZE", path));
			Assert.Equal(File.GetLastWriteTime(path), D(F("FILEMODIFIEDTIME", path)));
			Assert.Null(F("FILESIZE", path + ".none"));
		} finally {
			File.Delete(path);
		}
	}

	[Fact]
	public void WrongArgumentCountFails()
	{
		// Both too few and too many arguments throw, and the message names the function.
		var ex = Assert.Throws<OperationException>(() => F("ABS"));
		Assert.Contains("ABS", ex.Message);
		Assert.Throws<OperationException>(() => F("SUBSTRING", "a", 1, 2, 3));
		IFunction fn;
		FunctionRegistry.GetFunctions().TryGetValue("LEFT", out fn);
		// Prepare also checks the argument count: LEFT with one argument throws. With two argument
		// slots, even empty ones, it reports the result's data type.
		Assert.Throws<OperationException>(() => fn.Prepare(new IFunctionArg[1]));
		Assert.Equal(16, fn.Prepare(new IFunctionArg[2]).GetDynamicBinding().GetDataType());
	}

	[Fact]
	public void Expr()
	{
		// EXPR keeps operator precedence and parentheses and returns long for whole results.
		// Inexact division gives a double (7 / 2 gives 3.5), and || joins strings.
		Assert.Equal(7L, F("EXPR", "1 + 2 * 3"));
		Assert.Equal(9L, F("EXPR", "(1+2)*3"));
		Assert.Equal(3.5, F("EXPR", "7 / 2"));
		Assert.Equal(-6L, F("EXPR", "-2 * 3"));
		Assert.Equal("ab", F("EXPR", "'a' || 'b'"));
		// When extra arguments follow, the first argument is an operator applied to them: "+" with
		// 1 and 2 gives 3.
		Assert.Equal(3L, F("EXPR", "+", 1, 2));
		// The parse error message includes a caret line that points at the failing position.
		var ex = Assert.Throws<OperationException>(() => F("EXPR", "1 + * 2"));
		Assert.Contains("    ^", ex.Message);
		IFunction fn;
		FunctionRegistry.GetFunctions().TryGetValue("EXPR", out fn);
		// Prepare with a constant "||" operator reports a result type even though both operands
		// are unknown.
		var concat = new FunctionArg(null, new SqlValue(SqlValueType.STRING, "||"));
		Assert.Equal(16, fn.Prepare(new IFunctionArg[] { concat, new FunctionArg(null, null), new FunctionArg(null, null) }).GetDynamicBinding().GetDataType());
	}
}
