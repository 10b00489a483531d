// HOUR: the hour (0-23) of a date.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class Tmj : Xm {
		public Tmj() : base("HOUR", 11, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			VW date = M.GetValueAsRSBDateTime(args[0], new VW());
			return date.Sk();
		}
	}
}
