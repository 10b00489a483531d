// SYSDATETIME: the current local date and time.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TjV : Xm {
		public TjV() : base("SYSDATETIME", 6, 0, 0) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			return new VW(DateTime.Now);
		}
	}
}
