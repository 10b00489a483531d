// SYSUTCDATETIME: the current UTC date and time.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TjU : Xm {
		public TjU() : base("SYSUTCDATETIME", 6, 0, 0) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			return new VW(DateTime.UtcNow);
		}
	}
}
