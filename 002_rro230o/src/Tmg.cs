// FILEMODIFIEDTIME: the local time a file or folder was last written; NULL when it does not exist.
namespace rro230o {
	using System;
	using System.IO;
	using EvdeFen.Sql;

	class Tmg : Xm {
		public Tmg() : base("FILEMODIFIEDTIME", 6, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			string path = M.GetValueAsString(args[0], "");
			if (File.Exists(path)) {
				return new VW(File.GetLastWriteTime(path));
			}
			return Directory.Exists(path) ? new VW(Directory.GetLastWriteTime(path)) : null;
		}
	}
}
