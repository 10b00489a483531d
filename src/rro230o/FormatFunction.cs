// FORMAT(value, format [, culture]): a number or date formatted with a .NET format string; NULL for an invalid format or culture.
namespace rro230o {
	using System;
	using System.Globalization;
	using EvdeFen.Sql;

	class FormatFunction : ScalarFunction {
		public FormatFunction() : base("FORMAT", 16, 2, 3) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0]) || IsNull(args[1])) {
				return null;
			}
			string format = ValueConverter.GetValueAsString(args[1], "");
			// Without a third argument, or with a NULL one, values format by invariant rules, e.g.
			// FORMAT(1234.5, 'N1') gives 1,234.5.
			CultureInfo culture = CultureInfo.InvariantCulture;
			try {
				if (args.Length > 2 && !IsNull(args[2])) {
					culture = CultureInfo.GetCultureInfo(ValueConverter.GetValueAsString(args[2], ""));
				}
				object value = args[0] is DateTimeValue ? ((DateTimeValue)args[0]).ToDateTime() : args[0];
				double number;
				// Text that parses as an invariant number formats as that number; any other text
				// is read as a date.
				if (value is string) {
					string text = ((string)value).Trim();
					if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) {
						return number.ToString(format, culture);
					}
					return DateTimeValue.Parse(text).ToDateTime().ToString(format, culture);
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
