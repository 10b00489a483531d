// JSON_SUM(json [, path]): the sum of the numbers in a JSON array (at a $-path).
namespace rro230o {
	using System;
	using System.Collections.Generic;
	using EvdeFen.Sql;

	class Tan : Xm {
		public Tan() : base("JSON_SUM", 8, 1, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			List<double> numbers = JsonText.Numbers(M.GetValueAsString(args[0], ""), args.Length > 1 ? M.GetValueAsString(args[1], "$") : "$");

			if (numbers.Count == 0) {
				return null;
			}
			double sum = 0;
			foreach (double number in numbers) {
				sum += number;
			}
			return sum;
		}
	}
}
