// MINUTE: the minute of a date.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class Tao : Xm {
		public Tao() : base("MINUTE", 11, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			VW date = M.GetValueAsRSBDateTime(args[0], new VW());
			return date.Sy();
		}
	}
}
