// LEAST: the smallest of the arguments (numbers, dates or text); NULL arguments are ignored.
namespace rro230o {
	using System;
	using System.Globalization;
	using EvdeFen.Sql;

	class TaE : Xm {
		// Compares two values as numbers when both are numeric, as dates when one is a date, else as text ignoring case.
		internal static int C(object a, object b) {
			double x, y;
			if (N(a, out x) && N(b, out y)) {
				return x.CompareTo(y);
			}
			if (a is VW || a is DateTime || b is VW || b is DateTime) {
				return M.GetValueAsRSBDateTime(a, null).SC().CompareTo(M.GetValueAsRSBDateTime(b, null).SC());
			}
			return string.Compare(M.GetValueAsString(a, ""), M.GetValueAsString(b, ""), StringComparison.OrdinalIgnoreCase);
		}

		private static bool N(object value, out double number) {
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

		public TaE() : base("LEAST", -99, 1, -1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			object best = null;
			foreach (object arg in args) {
				if (!q(arg) && (best == null || C(arg, best) < 0)) {
					best = arg;
				}
			}
			return best;
		}
	}
}
