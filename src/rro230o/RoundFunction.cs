// ROUND: a number rounded (or, with a non-zero third argument, truncated) to a number of decimals (negative: left of the point).
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class RoundFunction : ScalarFunction {
		internal static double RoundNumber(double value, int length, bool truncate) {
			try {
				decimal d = (decimal)value;
				decimal factor = 1;
				// The loop stops at 28 steps because 10^28 is the largest power of ten a decimal
				// can hold.
				for (int i = 0; i < Math.Min(Math.Abs(length), 28); i++) {
					factor *= 10;
				}
				if (length >= 0) {
					// With truncation, 2.567 at length 2 becomes 256.7, then 256, then 2.56;
					// rounding away from zero gives 2.57 instead.
					return (double)(truncate ? Math.Truncate(d * factor) / factor : Math.Round(d, Math.Min(length, 28), MidpointRounding.AwayFromZero));
				}
				// With a negative length, ROUND(1250, -2) divides to 12.5, rounds to 13, then
				// multiplies back to 1300.
				return (double)((truncate ? Math.Truncate(d / factor) : Math.Round(d / factor, MidpointRounding.AwayFromZero)) * factor);
			} catch (OverflowException) {
				return value;
			}
		}

		public RoundFunction() : base("ROUND", 8, 1, 3) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			if (args.Length > 1 && IsNull(args[1])) {
				return null;
			}
			int length = args.Length > 1 ? ValueConverter.GetValueAsInt(args[1], 0) : 0;
			// Only a non-NULL, non-zero third argument truncates; otherwise the number is rounded.
			return RoundNumber(ValueConverter.GetValueAsDouble(args[0], 0), length, args.Length > 2 && !IsNull(args[2]) && ValueConverter.GetValueAsInt(args[2], 0) != 0);
		}
	}
}
