// CONCAT: the arguments joined as text; NULL arguments count as empty text.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TXp : Xm {
		public TXp() : base("CONCAT", 16, 2, -1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			paU result = new paU();
			foreach (object arg in args) {
				result.Fi(M.GetValueAsString(arg, ""));
			}
			return result.ToString();
		}
	}
}
