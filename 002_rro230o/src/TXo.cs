using System;
using EvdeFen.Sql;

namespace rro230o {
	/// <summary>
	/// Returns the day part of a DateTime value.
	/// </summary>
	class TXo : Xm {
		private TXi dayFunction;
		public TXo() : base("DAYOFMONTH", 11, 1, 1) {
			dayFunction = new TXi();
		}
		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			var result = dayFunction.Evaluate(context, args);
			return result;
		}
	}
}
