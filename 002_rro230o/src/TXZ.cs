namespace rro230o {
	using System;
	using EvdeFen.Sql;
	
	class TXZ {
		private static pKo<string, IFunction> functions;

		// The type initializer fills the registry once, before any thread's call to B can see it.
		static TXZ() { B(); }
	
		public static pKo<string, IFunction> B() {
			if (functions == null) {
				functions = new pKo<string, IFunction>(StringComparer.CurrentCultureIgnoreCase);
				functions.by("ABS", new TWX());
				functions.by("EXPR", new Tmn());
				functions.by("SUBSTRING", new Tjn());
				functions.by("JSON_ESCAPE", new Tal());
				functions.by("JSON_EXTRACT", new TaT());
				
				functions.by("JSON_AVG", new TmS());
				functions.by("JSON_COUNT", new TmZ());
				functions.by("JSON_MAX", new Tap());
				functions.by("JSON_MIN", new TaK());
				functions.by("JSON_SUM", new Tan());
				
				functions.by("CONCAT", new TXp());
				functions.by("UPPER", new Tjf());
				functions.by("ASCII", new TWa());
				functions.by("CHAR", new TWZ());
				functions.by("CHARINDEX", new TXl());
				functions.by("INDEXOF", new Tmo());
				functions.by("CONTAINS", new TXK());
				functions.by("LEN", new Taf());
				functions.by("LTRIM", new Taa());
				functions.by("NCHAR", new Til());
				functions.by("SOUNDEX", new Tij());
				functions.by("SPACE", new Tio());
				functions.by("TRIM", new TjH());
				functions.by("RTRIM", new TiW());
				functions.by("UNICODE", new TjC());
				functions.by("PATINDEX", new TiK());
				functions.by("STR", new TjT());
				functions.by("QUOTENAME", new TiR());
				functions.by("STUFF", new TjK());
				functions.by("REPLACE", new TiH());
				functions.by("FORMAT", new TmE());
				functions.by("REPLICATE", new TiE());
				functions.by("LEFT", new TaC());
				functions.by("REVERSE", new TiC());
				functions.by("RIGHT", new Tif());
				functions.by("LOWER", new Tam());
				functions.by("STARTSWITH", new Tjl());
				functions.by("ENDSWITH", new TmT());
				functions.by("XML_ESCAPE", new TjX());
				functions.by("XML_EXTRACT", new Tjm());
				functions.by("TOSTRING", new Tjg());
				
				functions.by("CURRENT_TIMESTAMP", new TXR());
				functions.by("DATEFROMPARTS", new TXE());
				functions.by("DATENAME", new TXC());
				functions.by("DATEPART", new TXf());
				functions.by("DATETIME2FROMPARTS", new TXD());
				functions.by("EOMONTH", new Tmp());
				functions.by("LAST_DAY", new Tmp());
				functions.by("SMALLDATETIMEFROMPARTS", new Tii());
				functions.by("ISDATE", new TmQ());
				functions.by("SYSUTCDATETIME", new TjU());
				functions.by("DATETIMEFROMPARTS", new TXW());
				functions.by("TIMEFROMPARTS", new TjR());
				functions.by("YEAR", new Tja());
				functions.by("MONTH", new TaS());
				functions.by("DAY", new TXi());
				functions.by("DATEDIFF", new TXH());
				functions.by("DATEADD", new TXb());
				functions.by("FROM_UNIXTIME", new Tmf());
				
				functions.by("ACOS", new TWm());
				functions.by("ASIN", new TWi());
				functions.by("ATAN", new TWj());
				functions.by("ATN2", new TWQ());
				functions.by("CEILING", new TWS());
				functions.by("CEIL", new TWS());
				functions.by("COS", new TXn());
				functions.by("COT", new TXV());
				functions.by("DEGREES", new Tml());
				functions.by("EXP", new TmK());
				functions.by("FLOOR", new TmH());
				functions.by("LOG", new TaW());
				functions.by("LOG10", new TaX());
				functions.by("PI", new Tin());
				functions.by("POWER", new TiU());
				functions.by("RADIANS", new Tig());
				functions.by("RAND", new Tib());
				functions.by("ROUND", new TiD());
				functions.by("SIGN", new Tim());
				functions.by("SIN", new Tia());
				functions.by("SQRT", new TiS());
				functions.by("SQUARE", new TiZ());
				functions.by("TAN", new TjY());
				
				functions.by("CURRENT_DATE", new TXU());
				functions.by("GETDATE", new TmW());
				functions.by("GETUTCDATE", new TmX());
				functions.by("SYSDATETIME", new TjV());
				functions.by("STRTODATE", new Tjp());
				
				functions.by("HEX", new Tmi());
				
				functions.by("FDQUARTER", new TmY());
				functions.by("LDQUARTER", new Tab());
				functions.by("FDMONTH", new TmU());
				functions.by("LDMONTH", new TaR());
				functions.by("FDWEEK", new TmR());
				functions.by("LDWEEK", new TaH());
				functions.by("NEGATE", new TiT());
				functions.by("QUARTER", new TiY());
				functions.by("MOD", new TaQ());
				functions.by("WEEK", new TjW());
				functions.by("HOUR", new Tmj());
				functions.by("MINUTE", new Tao());
				functions.by("SECOND", new TiX());
				functions.by("DAYOFWEEK", new TXQ());
				functions.by("DAYOFMONTH", new TXo());
				functions.by("DAYOFYEAR", new TXS());
				functions.by("LOCATE", new TaD());
				
				functions.by("ATAN2", new TWo());
				functions.by("CHAR_LENGTH", new TXT());
				functions.by("OCTET_LENGTH", new Tip());
				functions.by("DATE_FORMAT", new TXX());
				functions.by("TRUNC", new TjE());
				functions.by("DATE_TRUNC", new TXm());
				functions.by("DATE_TRUNC2", new TXa());
				functions.by("DATE", new TXg());
				functions.by("FILESIZE", new Tmb());
				functions.by("FILEMODIFIEDTIME", new Tmg());
				functions.by("TO_DAYS", new Tjb());
				
				functions.by("LAST_WEEK", new TaU());
				functions.by("LAST_MONTH", new TaV());
				functions.by("LAST_YEAR", new TaY());
				
				functions.by("GREATEST", new Tmm());
				functions.by("LEAST", new TaE());
				functions.by("FROM_DAYS", new TmC());
				
				functions.by("_ROW_NUMBER_", new Tji());
				
				functions.by("HASHBYTES", new Tma());
				functions.by("MASK", new Taj());
				
				functions.by("EXTRACT", new TmV());
				
				functions.by("POSITION", new TiV());
				
				functions.by("CURRENT_TIME", new TXY());
				functions.by("DAYNAME", new TXj());
				functions.by("MONTHNAME", new TaZ());
				functions.by("MAKEDATE", new Tai());
				
				functions.by("SPLIT", new TiQ());
			}
			return functions;
		}
	}
}
