// NCHAR: the Unicode character with a code point; NULL outside the Unicode range.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class NCharFunction : ScalarFunction {
		public NCharFunction() : base("NCHAR", 16, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			int code = ValueConverter.GetValueAsInt(args[0], 0);
			if (code < 0 || code > 0x10FFFF) {
				return null;
			}
			return code >= 0xD800 && code <= 0xDFFF ? ((char)code).ToString() : char.ConvertFromUtf32(code);
		}
	}
}
