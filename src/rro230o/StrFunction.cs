// STR(number [, length [, decimals]]): a number as right-aligned text (length 10, no decimals by default); asterisks when it does not fit.
namespace rro230o {
	using System;
	using System.Globalization;
	using EvdeFen.Sql;

	class StrFunction : ScalarFunction {
		public StrFunction() : base("STR", 16, 1, 3) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			double number = ValueConverter.GetValueAsDouble(args[0], 0);
			int length = args.Length > 1 && !IsNull(args[1]) ? ValueConverter.GetValueAsInt(args[1], 10) : 10;
			// Decimals are clamped to the range 0 to 16: -2 becomes 0 and 20 becomes 16.
			int decimals = args.Length > 2 && !IsNull(args[2]) ? Math.Max(0, Math.Min(ValueConverter.GetValueAsInt(args[2], 0), 16)) : 0;
			// A length outside 1 to 8000 returns NULL.
			if (length <= 0 || length > 8000) {
				return null;
			}
			string text = RoundFunction.RoundNumber(number, decimals, false).ToString("F" + decimals, CultureInfo.InvariantCulture);
			// While the text is too long, one decimal is dropped and the number is rounded again.
			// For example, 123.456 with length 5 and 2 decimals gives six characters, so it is
			// redone with one decimal.
			while (text.Length > length && decimals > 0) {
				decimals--;
				text = RoundFunction.RoundNumber(number, decimals, false).ToString("F" + decimals, CultureInfo.InvariantCulture);
			}
			// If the text is still too long with no decimals left, the result is all asterisks:
			// 123456 with length 3 gives "***". Otherwise the text is right-aligned with spaces.
			return text.Length > length ? new string('*', length) : text.PadLeft(length);
		}
	}
}
