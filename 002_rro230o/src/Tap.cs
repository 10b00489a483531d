// JSON_MAX(json [, path]): the largest number in a JSON array (at a $-path).
namespace rro230o {
	using System;
	using System.Collections.Generic;
	using EvdeFen.Sql;

	class Tap : Xm {
		public Tap() : base("JSON_MAX", 8, 1, 2) { }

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
			return numbers[numbers.Count - 1];
		}
	}
}
