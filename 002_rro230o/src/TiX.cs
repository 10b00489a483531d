// SECOND: the second of a date.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TiX : Xm {
		public TiX() : base("SECOND", 11, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			VW date = M.GetValueAsRSBDateTime(args[0], new VW());
			return date.Sl();
		}
	}
}
