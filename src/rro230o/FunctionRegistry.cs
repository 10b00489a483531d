/*
 * Registers every SQL function name this package can evaluate in one shared map of name to
 * function object. The type initializer calls GetFunctions, which builds the map on its first
 * call; each later call returns that same map unchanged. Each entry is a single instance, so every
 * lookup of a name gets the same object. Some names share a class (EOMONTH and LAST_DAY, CEILING
 * and CEIL), each with an instance of its own, and some near-synonyms have separate classes, such
 * as ATN2 and ATAN2. The order of the Put calls only groups the names and does not affect lookups.
 */
namespace rro230o {
	using System;
	using EvdeFen.Sql;
	
	class FunctionRegistry {
		/// <summary>
		/// Null until the first GetFunctions call, which the type initializer makes; from then on
		/// it holds the one map that every call returns.
		/// </summary>
		private static ComparerMap<string, IFunction> functions;

		// The type initializer fills the registry once, before any thread's call to GetFunctions can see it.
		static FunctionRegistry() { GetFunctions(); }
	
		public static ComparerMap<string, IFunction> GetFunctions() {
			if (functions == null) {
				// The map is given the current culture's case-insensitive comparer, so the
				// upper-case keys below match names written in any case under that culture's rules
				// rather than ordinal ones.
				functions = new ComparerMap<string, IFunction>(StringComparer.CurrentCultureIgnoreCase);
				// Each Put stores a newly built instance, and every caller that reads the returned
				// map shares that object, so these instances are reused across all evaluations.
				functions.Put("ABS", new AbsFunction());
				functions.Put("EXPR", new ExprFunction());
				functions.Put("SUBSTRING", new SubstringFunction());
				functions.Put("JSON_ESCAPE", new JsonEscapeFunction());
				functions.Put("JSON_EXTRACT", new JsonExtractFunction());
				
				// JSON_COUNT is a ScalarFunction of its own that counts elements, while the other
				// four derive from JsonAggregate and differ only in how they reduce the list of
				// numbers.
				functions.Put("JSON_AVG", new JsonAvgFunction());
				functions.Put("JSON_COUNT", new JsonCountFunction());
				functions.Put("JSON_MAX", new JsonMaxFunction());
				functions.Put("JSON_MIN", new JsonMinFunction());
				functions.Put("JSON_SUM", new JsonSumFunction());
				
				functions.Put("CONCAT", new ConcatFunction());
				functions.Put("UPPER", new UpperFunction());
				functions.Put("ASCII", new AsciiFunction());
				functions.Put("CHAR", new CharFunction());
				// CHARINDEX, INDEXOF, LOCATE and POSITION are four separate classes; INDEXOF, for
				// one, returns a 0-based index that ignores case, and -1 when the text is absent.
				functions.Put("CHARINDEX", new CharIndexFunction());
				functions.Put("INDEXOF", new IndexOfFunction());
				functions.Put("CONTAINS", new ContainsFunction());
				functions.Put("LEN", new LenFunction());
				functions.Put("LTRIM", new LTrimFunction());
				functions.Put("NCHAR", new NCharFunction());
				functions.Put("SOUNDEX", new SoundexFunction());
				functions.Put("SPACE", new SpaceFunction());
				// TRIM is bound to TrimBothFunction, a class distinct from the ones registered for
				// LTRIM and RTRIM.
				functions.Put("TRIM", new TrimBothFunction());
				functions.Put("RTRIM", new RTrimFunction());
				functions.Put("UNICODE", new UnicodeFunction());
				functions.Put("PATINDEX", new PatIndexFunction());
				functions.Put("STR", new StrFunction());
				functions.Put("QUOTENAME", new QuoteNameFunction());
				functions.Put("STUFF", new StuffFunction());
				functions.Put("REPLACE", new ReplaceFunction());
				functions.Put("FORMAT", new FormatFunction());
				functions.Put("REPLICATE", new ReplicateFunction());
				functions.Put("LEFT", new LeftFunction());
				functions.Put("REVERSE", new ReverseFunction());
				functions.Put("RIGHT", new RightFunction());
				functions.Put("LOWER", new LowerFunction());
				functions.Put("STARTSWITH", new StartsWithFunction());
				functions.Put("ENDSWITH", new EndsWithFunction());
				functions.Put("XML_ESCAPE", new XmlEscapeFunction());
				functions.Put("XML_EXTRACT", new XmlExtractFunction());
				functions.Put("TOSTRING", new ToStringFunction());
				
				// GETDATE builds new DateTimeValue() and GETUTCDATE builds one from
				// DateTime.UtcNow; the other current-time names below have separate classes.
				functions.Put("CURRENT_TIMESTAMP", new CurrentTimestampFunction());
				functions.Put("DATEFROMPARTS", new DateFromPartsFunction());
				functions.Put("DATENAME", new DateNameFunction());
				functions.Put("DATEPART", new DatePartFunction());
				functions.Put("DATETIME2FROMPARTS", new DateTime2FromPartsFunction());
				functions.Put("EOMONTH", new EoMonthFunction());
				// LAST_DAY is a second name for the EOMONTH behaviour, with its own
				// EoMonthFunction instance rather than the one stored under EOMONTH.
				functions.Put("LAST_DAY", new EoMonthFunction());
				functions.Put("SMALLDATETIMEFROMPARTS", new SmallDateTimeFromPartsFunction());
				functions.Put("ISDATE", new IsDateFunction());
				functions.Put("SYSUTCDATETIME", new SysUtcDateTimeFunction());
				functions.Put("DATETIMEFROMPARTS", new DateTimeFromPartsFunction());
				functions.Put("TIMEFROMPARTS", new TimeFromPartsFunction());
				functions.Put("YEAR", new YearFunction());
				functions.Put("MONTH", new MonthFunction());
				functions.Put("DAY", new DayFunction());
				functions.Put("DATEDIFF", new DateDiffFunction());
				functions.Put("DATEADD", new DateAddFunction());
				functions.Put("FROM_UNIXTIME", new FromUnixTimeFunction());
				
				functions.Put("ACOS", new AcosFunction());
				functions.Put("ASIN", new AsinFunction());
				functions.Put("ATAN", new AtanFunction());
				// ATN2 and the ATAN2 registered further down are bound to two different classes,
				// Atn2Function and Atan2Function.
				functions.Put("ATN2", new Atn2Function());
				functions.Put("CEILING", new CeilingFunction());
				// CEIL is a second name for CEILING, again with its own CeilingFunction instance.
				functions.Put("CEIL", new CeilingFunction());
				functions.Put("COS", new CosFunction());
				functions.Put("COT", new CotFunction());
				functions.Put("DEGREES", new DegreesFunction());
				functions.Put("EXP", new ExpFunction());
				functions.Put("FLOOR", new FloorFunction());
				functions.Put("LOG", new LogFunction());
				functions.Put("LOG10", new Log10Function());
				functions.Put("PI", new PiFunction());
				functions.Put("POWER", new PowerFunction());
				functions.Put("RADIANS", new RadiansFunction());
				functions.Put("RAND", new RandFunction());
				functions.Put("ROUND", new RoundFunction());
				functions.Put("SIGN", new SignFunction());
				functions.Put("SIN", new SinFunction());
				functions.Put("SQRT", new SqrtFunction());
				functions.Put("SQUARE", new SquareFunction());
				functions.Put("TAN", new TanFunction());
				
				functions.Put("CURRENT_DATE", new CurrentDateFunction());
				functions.Put("GETDATE", new GetDateFunction());
				functions.Put("GETUTCDATE", new GetUtcDateFunction());
				functions.Put("SYSDATETIME", new SysDateTimeFunction());
				functions.Put("STRTODATE", new StrToDateFunction());
				
				functions.Put("HEX", new HexFunction());
				
				functions.Put("FDQUARTER", new FdQuarterFunction());
				functions.Put("LDQUARTER", new LdQuarterFunction());
				functions.Put("FDMONTH", new FdMonthFunction());
				functions.Put("LDMONTH", new LdMonthFunction());
				functions.Put("FDWEEK", new FdWeekFunction());
				functions.Put("LDWEEK", new LdWeekFunction());
				functions.Put("NEGATE", new NegateFunction());
				functions.Put("QUARTER", new QuarterFunction());
				functions.Put("MOD", new ModFunction());
				functions.Put("WEEK", new WeekFunction());
				functions.Put("HOUR", new HourFunction());
				functions.Put("MINUTE", new MinuteFunction());
				functions.Put("SECOND", new SecondFunction());
				functions.Put("DAYOFWEEK", new DayOfWeekFunction());
				functions.Put("DAYOFMONTH", new DayOfMonthFunction());
				functions.Put("DAYOFYEAR", new DayOfYearFunction());
				functions.Put("LOCATE", new LocateFunction());
				
				functions.Put("ATAN2", new Atan2Function());
				functions.Put("CHAR_LENGTH", new CharLengthFunction());
				functions.Put("OCTET_LENGTH", new OctetLengthFunction());
				functions.Put("DATE_FORMAT", new DateFormatFunction());
				functions.Put("TRUNC", new TruncFunction());
				functions.Put("DATE_TRUNC", new DateTruncFunction());
				functions.Put("DATE_TRUNC2", new DateTrunc2Function());
				functions.Put("DATE", new DateFunction());
				functions.Put("FILESIZE", new FileSizeFunction());
				functions.Put("FILEMODIFIEDTIME", new FileModifiedTimeFunction());
				functions.Put("TO_DAYS", new ToDaysFunction());
				
				functions.Put("LAST_WEEK", new LastWeekFunction());
				functions.Put("LAST_MONTH", new LastMonthFunction());
				functions.Put("LAST_YEAR", new LastYearFunction());
				
				functions.Put("GREATEST", new GreatestFunction());
				functions.Put("LEAST", new LeastFunction());
				functions.Put("FROM_DAYS", new FromDaysFunction());
				
				// The key keeps its leading and trailing underscores, so only a name written with
				// them finds this entry.
				functions.Put("_ROW_NUMBER_", new RowNumberFunction());
				
				functions.Put("HASHBYTES", new HashBytesFunction());
				functions.Put("MASK", new MaskFunction());
				
				functions.Put("EXTRACT", new ExtractFunction());
				
				functions.Put("POSITION", new PositionFunction());
				
				functions.Put("CURRENT_TIME", new CurrentTimeFunction());
				functions.Put("DAYNAME", new DayNameFunction());
				functions.Put("MONTHNAME", new MonthNameFunction());
				functions.Put("MAKEDATE", new MakeDateFunction());
				
				// SPLIT is the last name registered; a new function needs its own Put inside this
				// null check, or the map never contains it.
				functions.Put("SPLIT", new SplitFunction());
			}
			// Returns the same map object on every call, so a Put made by any caller is seen by
			// all others.
			return functions;
		}
	}
}
