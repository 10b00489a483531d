// OCTET_LENGTH: the number of bytes of a text in UTF-8 (or of a binary value).
namespace rro230o {
	using System;
	using System.Text;
	using EvdeFen.Sql;

	class OctetLengthFunction : ScalarFunction {
		public OctetLengthFunction() : base("OCTET_LENGTH", 11, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			byte[] data = args[0] as byte[];
			return data != null ? data.Length : Encoding.UTF8.GetByteCount(ValueConverter.GetValueAsString(args[0], ""));
		}
	}
}
