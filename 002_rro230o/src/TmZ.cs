// JSON_COUNT(json [, path]): the number of elements of a JSON array (at a $-path).
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TmZ : Xm {
		public TmZ() : base("JSON_COUNT", 11, 1, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			return JsonText.Values(M.GetValueAsString(args[0], ""), args.Length > 1 ? M.GetValueAsString(args[1], "$") : "$").Count;
		}
	}
}
