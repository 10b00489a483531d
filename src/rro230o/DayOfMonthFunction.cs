using System;
using EvdeFen.Sql;

namespace rro230o {
	/// <summary>
	/// Returns the day part of a DateTime value.
	/// </summary>
	class DayOfMonthFunction : ScalarFunction {
		private DayFunction dayFunction;
		public DayOfMonthFunction() : base("DAYOFMONTH", 11, 1, 1) {
			dayFunction = new DayFunction();
		}
		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			return dayFunction.Evaluate(context, args);
		}
	}
}
