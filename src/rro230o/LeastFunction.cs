// LEAST: the smallest of the arguments (numbers, dates or text); NULL arguments are ignored.
namespace rro230o {
	using System;
	using System.Globalization;
	using EvdeFen.Sql;

	class LeastFunction : ScalarFunction {
		// Compares two values as numbers when both are numeric, as dates when one is a date, else as text ignoring case.
		internal static int CompareValues(object a, object b) {
			double x, y;
			if (TryGetNumber(a, out x) && TryGetNumber(b, out y)) {
				return x.CompareTo(y);
			}
			if (a is DateTimeValue || a is DateTime || b is DateTimeValue || b is DateTime) {
				return ValueConverter.GetValueAsRSBDateTime(a, null).ToDateTime().CompareTo(ValueConverter.GetValueAsRSBDateTime(b, null).ToDateTime());
			}
			return string.Compare(ValueConverter.GetValueAsString(a, ""), ValueConverter.GetValueAsString(b, ""), StringComparison.OrdinalIgnoreCase);
		}

		private static bool TryGetNumber(object value, out double number) {
			number = 0;
			if (value is string) {
				return double.TryParse((string)value, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
			}
			if (value is bool || value is DateTime || !(value is IConvertible)) {
				return false;
			}
			number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
			return true;
		}

		public LeastFunction() : base("LEAST", -99, 1, -1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			object best = null;
			foreach (object arg in args) {
				if (!IsNull(arg) && (best == null || CompareValues(arg, best) < 0)) {
					best = arg;
				}
			}
			return best;
		}
	}
}
