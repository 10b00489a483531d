// SYSDATETIME: the current local date and time.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class SysDateTimeFunction : ScalarFunction {
		public SysDateTimeFunction() : base("SYSDATETIME", 6, 0, 0) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			return new DateTimeValue(DateTime.Now);
		}
	}
}
