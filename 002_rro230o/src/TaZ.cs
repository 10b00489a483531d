// MONTHNAME: the name of the month of a date.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TaZ : Xm {
		public TaZ() : base("MONTHNAME", 16, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			VW date = M.GetValueAsRSBDateTime(args[0], new VW());
			return date.wQ("MMMM");
		}
	}
}
