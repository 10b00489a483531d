// FROM_DAYS: the date of a MySQL day number (see TO_DAYS); NULL before year 1.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TmC : Xm {
		public TmC() : base("FROM_DAYS", 5, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			int days = M.GetValueAsInt(args[0], 0) - 366;
			if (days < 0 || days > (DateTime.MaxValue - DateTime.MinValue).Days) {
				return null;
			}
			return new VW(DateTime.MinValue.AddDays(days));
		}
	}
}
