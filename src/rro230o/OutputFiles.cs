// OutputFiles: opens the files ops write (OutputFile, an output file) and writes text to them.
using System.IO;
using System.Text;

namespace rro230o {
	class OutputFile {
		internal readonly Stream Stream;
		internal OutputFile(Stream stream) { Stream = stream; }
	}

	static class OutputFiles {
		/// <summary>Opens a file for writing: mode 2 creates it anew, creating its folder too; append adds to its end.</summary>
		public static object Open(OperationContext context, string path, int mode, bool append) {
			string folder = Path.GetDirectoryName(Path.GetFullPath(path));
			if (mode == 2) Directory.CreateDirectory(folder);
			return new OutputFile(new FileStream(path, append ? FileMode.Append : mode == 2 ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.Write));
		}

		/// <summary>Writes the text in the encoding and closes the file.</summary>
		public static void Write(OutputFile file, string text, string encoding) {
			using (StreamWriter writer = new StreamWriter(file.Stream, encoding == "utf-8" ? new UTF8Encoding(false) : Encoding.GetEncoding(encoding))) writer.Write(text);
		}
	}
}
