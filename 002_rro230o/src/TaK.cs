// JSON_MIN(json [, path]): the smallest number in a JSON array (at a $-path).
namespace rro230o {
	using System;
	using System.Collections.Generic;
	using EvdeFen.Sql;

	class TaK : Xm {
		public TaK() : base("JSON_MIN", 8, 1, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			List<double> numbers = JsonText.Numbers(M.GetValueAsString(args[0], ""), args.Length > 1 ? M.GetValueAsString(args[1], "$") : "$");

			if (numbers.Count == 0) {
				return null;
			}
			numbers.Sort();
			return numbers[0];
		}
	}
}
