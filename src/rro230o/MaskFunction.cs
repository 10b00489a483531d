// MASK(text, mask_char [, keep_start [, keep_end]]): text with all characters replaced by mask_char except the first keep_start and last keep_end.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class MaskFunction : ScalarFunction {
		public MaskFunction() : base("MASK", 16, 2, 4) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			string text = ValueConverter.GetValueAsString(args[0], "");
			string mask = ValueConverter.GetValueAsString(args[1], "");
			// Negative keep counts are clamped to 0, so they never shorten the text or make
			// Substring fail.
			int keepStart = args.Length > 2 ? Math.Max(ValueConverter.GetValueAsInt(args[2], 0), 0) : 0;
			int keepEnd = args.Length > 3 ? Math.Max(ValueConverter.GetValueAsInt(args[3], 0), 0) : 0;
			// When the kept ends cover the whole text, nothing is left to mask, and the text is
			// returned unchanged.
			if (keepStart + keepEnd >= text.Length) {
				return text;
			}
			// Only the first mask character is used, with '*' for an empty mask; e.g. "12345678",
			// "#", 2, 2 gives "12" + "####" + "78".
			return text.Substring(0, keepStart) + new string(mask.Length > 0 ? mask[0] : '*', text.Length - keepStart - keepEnd) + text.Substring(text.Length - keepEnd);
		}
	}
}
