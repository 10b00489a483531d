// CURRENT_TIME: the current local time of day.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class CurrentTimeFunction : ScalarFunction {
		public CurrentTimeFunction() : base("CURRENT_TIME", 13, 0, 0) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			DateTime now = DateTime.Now;
			// Only hour, minute and second are copied, so 14:05:09.731 becomes the TimeSpan
			// 14:05:09 and the milliseconds are dropped.
			return new TimeSpan(now.Hour, now.Minute, now.Second);
		}
	}
}
