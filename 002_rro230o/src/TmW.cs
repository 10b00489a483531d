// GETDATE: the current local date and time.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TmW : Xm {
		public TmW() : base("GETDATE", 6, 0, 0) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			return new VW();
		}
	}
}
