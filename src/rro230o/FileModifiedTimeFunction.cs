// FILEMODIFIEDTIME: the local time a file or folder was last written; NULL when it does not exist.
namespace rro230o {
	using System;
	using System.IO;
	using EvdeFen.Sql;

	class FileModifiedTimeFunction : ScalarFunction {
		public FileModifiedTimeFunction() : base("FILEMODIFIEDTIME", 6, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			string path = ValueConverter.GetValueAsString(args[0], "");
			if (File.Exists(path)) {
				return new DateTimeValue(File.GetLastWriteTime(path));
			}
			return Directory.Exists(path) ? new DateTimeValue(Directory.GetLastWriteTime(path)) : null;
		}
	}
}
