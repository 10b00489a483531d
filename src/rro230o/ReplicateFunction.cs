// REPLICATE(text, n): text repeated n times; NULL for a negative n.
namespace rro230o {
	using System;
	using System.Text;
	using EvdeFen.Sql;

	class ReplicateFunction : ScalarFunction {
		/// <summary>
		/// Takes exactly two arguments, the text and the repeat count.
		/// </summary>
		public ReplicateFunction() : base("REPLICATE", 16, 2, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0]) || IsNull(args[1])) {
				return null;
			}
			int count = ValueConverter.GetValueAsInt(args[1], 0);
			// StringBuilder.Insert(0, text, count) writes the text count times, so "ab" with 3
			// gives "ababab" and 0 gives "". A negative count returns null rather than reaching
			// Insert, which throws for one.
			return count < 0 ? null : new StringBuilder().Insert(0, ValueConverter.GetValueAsString(args[0], ""), count).ToString();
		}
	}
}
