// FROM_UNIXTIME(seconds [, format]): the local date of a Unix time, or that date formatted as DATE_FORMAT does.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class FromUnixTimeFunction : ScalarFunction {
		public FromUnixTimeFunction() : base("FROM_UNIXTIME", 6, 1, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			DateTimeValue date = new DateTimeValue((long)Math.Round(ValueConverter.GetValueAsDouble(args[0], 0) * 1000));
			if (args.Length > 1) {
				return new DateFormatFunction().Evaluate(context, new object[] { date, args[1] });
			}
			return date;
		}
	}
}
