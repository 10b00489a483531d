// SUBSTRING(text, start [, length]): part of a text from a 1-based start (to the end when no length is given).
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	/// <summary>
	/// Without a length argument, int.MaxValue stands in for the count, so the end computed below
	/// is clamped to the end of the text.
	/// </summary>
	class SubstringFunction : ScalarFunction {
		public SubstringFunction() : base("SUBSTRING", 16, 2, 3) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0]) || IsNull(args[1])) {
				return null;
			}
			string text = ValueConverter.GetValueAsString(args[0], "");

			if (args.Length > 2 && IsNull(args[2])) {
				return null;
			}
			int start = ValueConverter.GetValueAsInt(args[1], 1);
			int count = args.Length > 2 ? ValueConverter.GetValueAsInt(args[2], 0) : int.MaxValue;
			if (count < 0) {
				throw FunctionErrors.Create("Function", FunctionErrors.Format("Invalid length parameter passed to the {0} function.", new object[] { GetName() }), new object[0]);
			}
			// Positions before 1 still use up the count. For example, start 0 with length 3 on
			// "abcdef" gives from 1 and to 3, so the result is "ab". The long sum keeps start +
			// int.MaxValue from overflowing.
			int from = Math.Max(start, 1);
			long to = Math.Min((long)start + count, text.Length + 1L);
			return to <= from ? "" : text.Substring(from - 1, (int)(to - from));
		}
	}
}
