// EXTRACT(unit FROM date): one part of a date as a number; the units are those of DATEPART.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class ExtractFunction : ScalarFunction {
		public ExtractFunction() : base("EXTRACT", 11, 2, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[1])) {
				return null;
			}
			int part = DatePartFunction.ParseDatePart(args[0]);
			return DatePartFunction.GetDatePart(ValueConverter.GetValueAsRSBDateTime(args[1], new DateTimeValue()), part);
		}
	}
}
