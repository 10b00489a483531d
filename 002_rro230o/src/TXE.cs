// DATEFROMPARTS(year, month, day): a date; NULL when a part is NULL.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TXE : Xm {
		// The arguments as integers, or null when one is NULL.
		internal static int[] P(object[] args) {
			int[] parts = new int[args.Length];
			for (int i = 0; i < args.Length; i++) {
				if (args[i] == null || args[i] is DBNull) {
					return null;
				}
				parts[i] = M.GetValueAsInt(args[i], 0);
			}
			return parts;
		}

		internal static Exception X(string type) {
			return TmD.N("Function", TmD.J("Cannot construct data type {0}, some of the arguments have values which are not valid.", new object[] { type }), new object[0]);
		}

		public TXE() : base("DATEFROMPARTS", 5, 3, 3) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			int[] p = P(args);
			if (p == null) {
				return null;
			}
			try {
				return new VW(p[0], p[1], p[2]);
			} catch (ArgumentException) {
				throw TXE.X("date");
			}
		}
	}
}
