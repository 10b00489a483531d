// FILESIZE: the size in bytes of a file; NULL when it does not exist.
namespace rro230o {
	using System;
	using System.IO;
	using EvdeFen.Sql;

	class FileSizeFunction : ScalarFunction {
		public FileSizeFunction() : base("FILESIZE", 12, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			FileInfo file = new FileInfo(ValueConverter.GetValueAsString(args[0], ""));
			return file.Exists ? (object)file.Length : null;
		}
	}
}
