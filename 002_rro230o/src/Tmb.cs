// FILESIZE: the size in bytes of a file; NULL when it does not exist.
namespace rro230o {
	using System;
	using System.IO;
	using EvdeFen.Sql;

	class Tmb : Xm {
		public Tmb() : base("FILESIZE", 12, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			FileInfo file = new FileInfo(M.GetValueAsString(args[0], ""));
			return file.Exists ? (object)file.Length : null;
		}
	}
}
