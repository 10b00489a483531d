// FDWEEK: the first day (Sunday) of the week of a date.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	/// <summary>
	/// Returns null for a null argument; otherwise it builds a new value from the date's year,
	/// month and day, then steps back GetDayOfWeek days, so a day-of-week of 3 moves back three
	/// days.
	/// </summary>
	class FdWeekFunction : ScalarFunction {
		public FdWeekFunction() : base("FDWEEK", 5, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			DateTimeValue date = ValueConverter.GetValueAsRSBDateTime(args[0], new DateTimeValue());

			DateTimeValue first = new DateTimeValue(date.GetYear(), date.GetMonth(), date.GetDay());
			first.AddDays(-first.GetDayOfWeek());
			return first;
		}
	}
}
