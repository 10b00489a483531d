// SQL tokenizer, statement splitter and the parse error type.
using System;
using System.Collections.Generic;
using System.Text;

namespace EvdeFen.Sql {
	public class SqlParseException : Exception {
		/// <summary>
		/// The lexer sets this to the offending character. The parser sets it to the start of the
		/// offending token.
		/// </summary>
		private readonly int position;

		public SqlParseException(string message, int position) : base(message) { this.position = position; }

		// Zero-based character offset of the error in the statement text.
		public int GetPosition() { return position; }
	}

	/// <summary>
	/// End is a sentinel token appended once after the input, so lookahead never runs past the
	/// list.
	/// </summary>
	internal enum TokenKind { Word, QuotedId, String, Number, Param, Op, End }

	internal sealed class Token {
		public readonly TokenKind Kind;
		public readonly string Text;
		/// <summary>
		/// Pos is the zero-based offset of the token's first character, which for a string is the N
		/// prefix or the opening quote.
		/// </summary>
		public readonly int Pos;

		public Token(TokenKind kind, string text, int pos) {
			Kind = kind;
			Text = text;
			Pos = pos;
		}
	}

	internal static class SqlLexer {
		/// <summary>
		/// Two-character operators are tried before single characters, so "&lt;=" becomes one token
		/// rather than "&lt;" followed by "=".
		/// </summary>
		private static readonly string[] TwoCharOps = { "<=", ">=", "<>", "!=", "||" };
		private const string OneCharOps = "=<>+-*/%&|^(),.;";

		/// <summary>
		/// Scans left to right and picks a branch from the current character. Whitespace and
		/// comments produce no tokens. Keywords are not recognized here: every word comes out as
		/// Word, and the parser matches words case-insensitively.
		/// </summary>
		public static List<Token> Tokenize(string sql) {
			List<Token> tokens = new List<Token>();
			int i = 0, n = sql.Length;
			while (i < n) {
				char c = sql[i];
				int start = i;
				if (char.IsWhiteSpace(c)) {
					i++;
				} else if (c == '-' && i + 1 < n && sql[i + 1] == '-') {
					while (i < n && sql[i] != '\n') i++;
				} else if (c == '/' && i + 1 < n && sql[i + 1] == '*') {
					int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
					if (end < 0) throw new SqlParseException("Unterminated comment.", i);
					i = end + 2;
				} else if ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\'') {
					// For N'...' the N is skipped and the quoted text becomes an ordinary String
					// token. The token's position stays at the N.
					i++;
					tokens.Add(new Token(TokenKind.String, ReadQuoted(sql, ref i, '\''), start));
				} else if (char.IsLetter(c) || c == '_' || c == '#') {
					while (i < n && IsWordChar(sql[i])) i++;
					// A word starts with a letter, '_' or '#', and may continue with digits and
					// '$'.
					tokens.Add(new Token(TokenKind.Word, sql.Substring(start, i - start), start));
				} else if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1]))) {
					while (i < n && char.IsDigit(sql[i])) i++;
					// A number may be 12, 12.5, 12. or .5. An exponent is taken only if a digit
					// follows it, so in "2e" the e is left to become a separate word.
					if (i < n && sql[i] == '.') {
						i++;
						while (i < n && char.IsDigit(sql[i])) i++;
					}
					if (i < n && (sql[i] == 'e' || sql[i] == 'E')) {
						int j = i + 1;
						if (j < n && (sql[j] == '+' || sql[j] == '-')) j++;
						if (j < n && char.IsDigit(sql[j])) {
							i = j;
							while (i < n && char.IsDigit(sql[i])) i++;
						}
					}
					tokens.Add(new Token(TokenKind.Number, sql.Substring(start, i - start), start));
				} else if (c == '\'') {
					tokens.Add(new Token(TokenKind.String, ReadQuoted(sql, ref i, '\''), start));
				} else if (c == '[') {
					// A bracketed name closes with ']', and "]]" inside it stands for a single
					// ']'.
					tokens.Add(new Token(TokenKind.QuotedId, ReadQuoted(sql, ref i, ']'), start));
				} else if (c == '"' || c == '`') {
					tokens.Add(new Token(TokenKind.QuotedId, ReadQuoted(sql, ref i, c), start));
				} else if (c == '@' && i + 1 < n && IsWordChar(sql[i + 1])) {
					// '@' must be followed by a word character to start a parameter. The token
					// text keeps the '@', as in "@id".
					i++;
					while (i < n && IsWordChar(sql[i])) i++;
					tokens.Add(new Token(TokenKind.Param, sql.Substring(start, i - start), start));
				} else if (c == '?') {
					i++;
					// Positional parameters are kept as a lone "?".
					tokens.Add(new Token(TokenKind.Param, "?", start));
				} else {
					string op = null;
					if (i + 1 < n && Array.IndexOf(TwoCharOps, sql.Substring(i, 2)) >= 0) op = sql.Substring(i, 2);
					else if (OneCharOps.IndexOf(c) >= 0) op = c.ToString();
					// A lone '!' that is not followed by '=' fails here, as does any other
					// character not listed.
					if (op == null) throw new SqlParseException("Unexpected character '" + c + "' at position " + i + ".", i);
					i += op.Length;
					tokens.Add(new Token(TokenKind.Op, op, start));
				}
			}
			// The End token sits at position n, one past the last character.
			tokens.Add(new Token(TokenKind.End, "", n));
			return tokens;
		}

		private static bool IsWordChar(char c) { return char.IsLetterOrDigit(c) || c == '_' || c == '#' || c == '$'; }

		// Reads a quoted run starting at sql[i]; a doubled close character stands for itself.
		private static string ReadQuoted(string sql, ref int i, char close) {
			// On return, i points just past the closing character, so 'it''s' yields it's. Running
			// off the end throws with the opening quote's position.
			int start = i;
			StringBuilder sb = new StringBuilder();
			i++;
			while (true) {
				if (i >= sql.Length) throw new SqlParseException("Unterminated quoted text starting at position " + start + ".", start);
				char c = sql[i++];
				if (c == close) {
					if (i < sql.Length && sql[i] == close) {
						sb.Append(c);
						i++;
					} else {
						return sb.ToString();
					}
				} else {
					sb.Append(c);
				}
			}
		}

		// Splits a batch at the semicolons outside quotes and comments; unterminated text ends the last piece.
		public static List<string> Split(string sql) {
			List<string> parts = new List<string>();
			int start = 0, i = 0, n = sql.Length;
			while (i < n) {
				char c = sql[i];
				// A quote skips to the first matching close with no special case for a doubled
				// close. A doubled quote is then read as two adjacent quoted runs, which splits
				// the same way.
				if (c == '\'' || c == '"' || c == '`' || c == '[') {
					char close = c == '[' ? ']' : c;
					i++;
					while (i < n && sql[i] != close) i++;
					// For an unterminated quote this moves i to n + 1. The loop then ends and the
					// remaining text forms the last piece.
					i++;
				} else if (c == '-' && i + 1 < n && sql[i + 1] == '-') {
					while (i < n && sql[i] != '\n') i++;
				} else if (c == '/' && i + 1 < n && sql[i + 1] == '*') {
					int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
					i = end < 0 ? n : end + 2;
				} else if (c == ';') {
					// The ';' itself is left out of the piece. Empty pieces, such as the one
					// between ";;", are kept, and ParseAll skips them.
					parts.Add(sql.Substring(start, i - start));
					start = ++i;
				} else {
					i++;
				}
			}
			// Text after the last ';' is added only when it is non-empty, so a trailing ';' adds
			// no empty piece.
			if (start < n) parts.Add(sql.Substring(start));
			return parts;
		}
	}
}
