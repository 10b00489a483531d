// PI: the constant pi.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class Tin : Xm {
		public Tin() : base("PI", 8, 0, 0) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			return Math.PI;
		}
	}
}
