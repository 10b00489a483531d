// ISDATE: 1 when a value is a date or text that reads as a date, else 0.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class IsDateFunction : ScalarFunction {
		public IsDateFunction() : base("ISDATE", 11, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return 0;
			}
			if (args[0] is DateTimeValue || args[0] is DateTime) {
				return 1;
			}
			if (!(args[0] is string)) {
				return 0;
			}
			try {
				DateTimeValue.Parse((string)args[0]);
				return 1;
			} catch (Exception) {
				return 0;
			}
		}
	}
}
