// GREATEST: the largest of the arguments (numbers, dates or text); NULL arguments are ignored.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class GreatestFunction : ScalarFunction {
		public GreatestFunction() : base("GREATEST", -99, 1, -1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			object best = null;
			foreach (object arg in args) {
				if (!IsNull(arg) && (best == null || LeastFunction.CompareValues(arg, best) > 0)) {
					best = arg;
				}
			}
			return best;
		}
	}
}
