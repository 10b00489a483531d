// DATEFROMPARTS(year, month, day): a date; NULL when a part is NULL.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class DateFromPartsFunction : ScalarFunction {
		// The arguments as integers, or null when one is NULL.
		internal static int[] GetIntegerArguments(object[] args) {
			// Both a null reference and DBNull count as NULL, and the loop stops at the first one
			// without converting later arguments.
			int[] parts = new int[args.Length];
			for (int i = 0; i < args.Length; i++) {
				if (args[i] == null || args[i] is DBNull) {
					return null;
				}
				parts[i] = ValueConverter.GetValueAsInt(args[i], 0);
			}
			return parts;
		}

		/// <summary>
		/// Also used by the DATETIMEFROMPARTS and DATETIME2FROMPARTS functions, which pass their
		/// own type name for the message.
		/// </summary>
		internal static Exception InvalidPartsError(string type) {
			return FunctionErrors.Create("Function", FunctionErrors.Format("Cannot construct data type {0}, some of the arguments have values which are not valid.", new object[] { type }), new object[0]);
		}

		public DateFromPartsFunction() : base("DATEFROMPARTS", 5, 3, 3) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			int[] parts = GetIntegerArguments(args);
			if (parts == null) {
				return null;
			}
			try {
				// ArgumentOutOfRangeException from the DateTime constructor is an
				// ArgumentException, so month 13 or February 30 lands in the handler below.
				return new DateTimeValue(parts[0], parts[1], parts[2]);
			} catch (ArgumentException) {
				throw DateFromPartsFunction.InvalidPartsError("date");
			}
		}
	}
}
