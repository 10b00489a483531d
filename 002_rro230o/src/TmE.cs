// FORMAT(value, format [, culture]): a number or date formatted with a .NET format string; NULL for an invalid format or culture.
namespace rro230o {
	using System;
	using System.Globalization;
	using EvdeFen.Sql;

	class TmE : Xm {
		public TmE() : base("FORMAT", 16, 2, 3) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0]) || q(args[1])) {
				return null;
			}
			string format = M.GetValueAsString(args[1], "");
			CultureInfo culture = CultureInfo.InvariantCulture;
			try {
				if (args.Length > 2 && !q(args[2])) {
					culture = CultureInfo.GetCultureInfo(M.GetValueAsString(args[2], ""));
				}
				object value = args[0] is VW ? ((VW)args[0]).SC() : args[0];
				double number;
				if (value is string) {
					string text = ((string)value).Trim();
					if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) {
						return number.ToString(format, culture);
					}
					return VW.A(text).SC().ToString(format, culture);
				}
				IFormattable formattable = value as IFormattable;
				return formattable != null ? formattable.ToString(format, culture) : null;
			} catch (FormatException) {
				return null;
			} catch (ArgumentException) {
				return null;
			}
		}
	}
}
