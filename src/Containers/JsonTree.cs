/*
 * Parses UTF-8 JSON bytes into an immutable tree of nested records, edits object members by
 * building new trees, and writes a tree back out as indented text. Parse feeds the bytes to a
 * private recursive-descent Parser that moves one shared Index forward and returns null at the
 * first syntax error. Set and Remove never change the receiver: they return a new Object.
 * Indentation guesses an indent unit from existing text, so a caller can pass its result to Text
 * and keep a file's layout.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DrataFen.Source.Containers;

// https://datatracker.ietf.org/doc/html/rfc8259. Ordinary members become a new entry if a
// matching key is not already used, and otherwise they replace the matching entry's value.
internal abstract record JsonTree {
	/// <summary>
	/// LastOrDefault makes the last of several members with the same key win, matching how Set
	/// treats duplicates; any receiver that is not an Object gives null.
	/// </summary>
	public JsonTree this[string key] =>
		(this as Object)?.Members.LastOrDefault(member => member.Key == key)?.Value;

	public IReadOnlyList<string>? Strings {
		get {
			// Null when the receiver is not an Array, or when any item is not a String; an empty
			// array gives an empty list.
			if ((this as Array)?.Items is not { } items) {
				return null;
			}
			List<string> result = new(items.Count);
			foreach (JsonTree item in items) {
				if (item is not String { Value: var text }) {
					return null;
				}
				result.Add(text);
			}
			return result;
		}
	}

	// For a JSON-inappropriate value, it does nothing.
	public JsonTree Set(string key, JsonTree value) {
		if ((this as Object)?.Members is not { } members) {
			return this; // For a JSON-inappropriate value, it does nothing.
		}
		int existing = -1;
		// Searching backwards finds the last member with the key, the one the indexer reads.
		for (int index = members.Count - 1; index >= 0; index--) {
			if (members[index].Key == key) {
				existing = index;
				break;
			}
		}
		if (existing < 0) {
			return new Object([.. members, new Member(key, value)]);
		}
		// Keeps the matched member's position and drops earlier duplicates: [a:1, b:2, a:3] with
		// Set("a", 4) becomes [b:2, a:4].
		List<Member> result = new List<Member>(members.Count);
		for (int index = 0; index < members.Count; index++) {
			if (index == existing) {
				result.Add(members[index] with { Value = value });
			} else if (members[index].Key != key) {
				result.Add(members[index]);
			}
		}
		return new Object(result);
	}

	public JsonTree Remove(string key) {
		if ((this as Object)?.Members is not { } members) {
			return this; // For a JSON-inappropriate value, it does nothing.
		}
		List<Member> result = new();
		// Removes every member with the key, not just one.
		result.AddRange(members.Where(member => member.Key != key));
		return new Object(result);
	}

	public static ReadOnlySpan<byte> ByteOrderMark => "\uFEFF"u8;

	public static JsonTree? Parse(byte[] data) {
		// A leading UTF-8 byte order mark is skipped before parsing.
		Parser parser = new(
			data.AsSpan().StartsWith(ByteOrderMark) ? data[ByteOrderMark.Length..] : data);
		JsonTree? value = parser.Value(0);
		if (value is null) {
			return null;
		}
		parser.SkipWhitespace();
		// Only whitespace may follow the value: for "1 2" the parser stops at '2', so the result
		// is null.
		return parser.Index == parser.Bytes.Length ? value : null;
	}

	/// <summary>
	/// Throws on invalid UTF-8 instead of substituting, so bad input is rejected rather than
	/// silently altered.
	/// </summary>
	private static readonly UTF8Encoding Strict = new UTF8Encoding(false, true);
	private static readonly char[] Newlines = ['\n', '\r', '\v', '\f', '\x85', '\u2028', '\u2029'];

	// It returns null when there is no candidate line.
	public static string? Indentation(byte[] data) {
		string text;
		try {
			text = Strict.GetString(data);
		} catch (DecoderFallbackException) {
			return null;
		}
		// The first line is skipped because it holds the opening bracket; for "{\n  \"a\": 1\n}"
		// the line "  \"a\": 1" yields "  ". Empty entries from "\r\n" pairs are dropped.
		foreach (string line in text.Split(Newlines, StringSplitOptions.RemoveEmptyEntries).Skip(1)) {
			int index = 0;
			while (index < line.Length && (line[index] is '\t' or ' ')) {
				index++;
			}
			if (index > 0 && index < line.Length && line[index] is '"') {
				return line[..index];
			}
		}
		return null;
	}

	public string Text(string indent, int level = 0) {
		// With indent "  " and level 1, members get "    " and the closing bracket gets "  ".
		string inside = string.Concat(Enumerable.Repeat(indent, level + 1));
		string trailing = string.Concat(Enumerable.Repeat(indent, level));
		switch (this) {
			case Object { Members: [] }: return "{}";
			case Object { Members: var members }:
				return "{\n" + string.Join(",\n", members.Select(
					member => inside + Quoted(member.Key) + ": " + member.Value.Text(indent, level + 1))) +
					"\n" + trailing + "}";
			case Array { Items: [] }: return "[]";
			case Array { Items: var items }:
				return "[\n" + string.Join(",\n", items.Select(
					item => inside + item.Text(indent, level + 1))) + "\n" + trailing + "]";
			case String { Value: var value }: return Quoted(value);
			// Numbers keep their source text, so "1.50e+3" is written back unchanged.
			case Number { Value: var value }: return value;
			case Bool { Value: var value }: return value ? "true" : "false";
			// Null and any other case are written as null.
			default: return "null";
		}
	}

	public static string Quoted(string text) {
		StringBuilder builder = new("\"");
		foreach (char character in text) {
			switch (character) {
				case '"': builder.Append(@"\"""); break;
				case '\\': builder.Append(@"\\"); break;
				case '\b': builder.Append(@"\b"); break;
				case '\f': builder.Append(@"\f"); break;
				case '\n': builder.Append(@"\n"); break;
				case '\r': builder.Append(@"\r"); break;
				case '\t': builder.Append(@"\t"); break;
				case < ' ': builder.Append(@"\u" + ((int)character).ToString("x4", System.Globalization.CultureInfo.InvariantCulture)); break;
				default: builder.Append(character); break;
			}
		}
		return builder.Append('"').ToString();
	}

	public sealed record Member(string Key, JsonTree Value);

	public sealed record Object(IReadOnlyList<Member> Members) : JsonTree {
		/// <summary>
		/// Records would otherwise compare the list by reference; this compares members element by
		/// element, and Member equality recurses into values.
		/// </summary>
		public bool Equals(Object? other) => other is not null && Members.SequenceEqual(other.Members);

		/// <summary>
		/// The count is equal for any two sequence-equal lists, so equal objects hash alike.
		/// </summary>
		public override int GetHashCode() => Members.Count;
	}

	public sealed record Array(IReadOnlyList<JsonTree> Items) : JsonTree {
		public bool Equals(Array? other) => other is not null && Items.SequenceEqual(other.Items);

		public override int GetHashCode() => Items.Count;
	}

	public sealed record String(string Value) : JsonTree;

	public sealed record Number(string Value) : JsonTree;

	public sealed record Bool(bool Value) : JsonTree;

	public sealed record Null : JsonTree;

	private sealed class Parser {
		public Parser(byte[] bytes) => Bytes = bytes;

		public byte[] Bytes { get; }
		public int Index { get; private set; }

		public void SkipWhitespace() {
			while (Index < Bytes.Length && Bytes[Index] is 0x09 or 0x0A or 0x0D or 0x20) {
				Index++;
			}
		}

		public JsonTree? Value(int depth) {
			// Nesting beyond 256 levels fails the parse instead of recursing further.
			if (depth >= 256) {
				return null;
			}
			SkipWhitespace();
			if (Index >= Bytes.Length) {
				return null;
			}
			// Anything not matched by its first byte is tried as a number, which fails for other
			// bytes.
			return Bytes[Index] switch {
				(byte)'{' => ParseObject(depth),
				(byte)'[' => ParseArray(depth),
				(byte)'"' => ParseString() is { } text ? new String(text) : null,
				(byte)'t' => Literal("true"u8, new Bool(true)),
				(byte)'f' => Literal("false"u8, new Bool(false)),
				(byte)'n' => Literal("null"u8, new Null()),
				_ => ParseNumber()
			};
		}

		private JsonTree? ParseObject(int depth) {
			Index++;
			List<Member> members = new();
			SkipWhitespace();
			if (Index < Bytes.Length && Bytes[Index] == '}') {
				Index++;
				return new Object(members);
			}
			while (true) {
				SkipWhitespace();
				// After a comma the loop demands a quoted key, so a trailing comma as in {"a":1,}
				// fails.
				if (!(Index < Bytes.Length && Bytes[Index] == '"') || ParseString() is not { } key) {
					return null;
				}
				SkipWhitespace();
				if (Index >= Bytes.Length || Bytes[Index] != ':') {
					return null;
				}
				Index++;
				// https://datatracker.ietf.org/doc/html/rfc8259#section-4
				if (Value(depth + 1) is not { } item) {
					return null;
				}
				// Duplicate keys are kept in source order; the indexer and Set later favour the
				// last one.
				members.Add(new Member(key, item));
				SkipWhitespace();
				if (Index >= Bytes.Length) {
					return null;
				}
				if (Bytes[Index] == ',') {
					Index++;
				} else {
					break;
				}
			}
			// Reached with Index in range, since the end-of-input check above runs first.
			if (Bytes[Index] != '}') {
				return null;
			}
			Index++;
			return new Object(members);
		}

		private JsonTree? ParseArray(int depth) {
			Index++;
			// https://datatracker.ietf.org/doc/html/rfc8259#section-5
			List<JsonTree> items = new();
			SkipWhitespace();
			if (Index < Bytes.Length && Bytes[Index] == ']') {
				Index++;
				return new Array(items);
			}
			while (true) {
				// https://datatracker.ietf.org/doc/html/rfc8259#section-5
				if (Value(depth + 1) is not { } item) {
					return null;
				}
				items.Add(item);
				SkipWhitespace();
				if (Index >= Bytes.Length) {
					return null;
				}
				if (Bytes[Index] == ',') {
					Index++;
				} else {
					break;
				}
			}
			if (Bytes[Index] != ']') {
				return null;
			}
			Index++;
			return new Array(items);
		}

		private JsonTree? Literal(ReadOnlySpan<byte> word, JsonTree value) {
			// Only the literal's bytes are checked; "trueX" passes here, and the stray 'X' is then
			// rejected by the caller or by Parse's end check.
			if (Index + word.Length > Bytes.Length || !Bytes.AsSpan(Index, word.Length).SequenceEqual(word)) {
				return null;
			}
			Index += word.Length;
			return value;
		}

		private int Digits() {
			int start = Index;
			while (Index < Bytes.Length && Bytes[Index] is >= (byte)'0' and <= (byte)'9') {
				Index++;
			}
			return Index - start;
		}

		/// <summary>
		/// Accepts -?(0|[1-9][0-9]*)(.[0-9]+)?([eE][+-]?[0-9]+)?. For "01" it stops after the 0,
		/// leaving '1' for the caller to reject.
		/// </summary>
		private JsonTree? ParseNumber() {
			int start = Index;
			if (Index < Bytes.Length && Bytes[Index] == '-') {
				Index++;
			}
			if (Index >= Bytes.Length) {
				return null;
			}
			if (Bytes[Index] == '0') {
				Index++;
			} else if (Digits() == 0) {
				return null;
			}
			if (Index < Bytes.Length && Bytes[Index] == '.') {
				Index++;
				if (Digits() == 0) {
					return null;
				}
			}
			if (Index < Bytes.Length && Bytes[Index] is (byte)'e' or (byte)'E') {
				Index++;
				if (Index < Bytes.Length && Bytes[Index] is (byte)'+' or (byte)'-') {
					Index++;
				}
				if (Digits() == 0) {
					return null;
				}
			}
			// Only ASCII digits and signs were consumed, so ASCII decoding gives the exact source
			// text.
			return new Number(Encoding.ASCII.GetString(Bytes, start, Index - start));
		}

		private string? ParseString() {
			Index++;
			// https://datatracker.ietf.org/doc/html/rfc8259#section-7
			using MemoryStream content = new();
			byte[] scalar = new byte[4];
			while (Index < Bytes.Length) {
				byte next = Bytes[Index];
				Index++;
				switch (next) {
					case (byte)'"':
						try {
							// GetBuffer can be longer than the data written, so the length is
							// passed explicitly.
							return Strict.GetString(content.GetBuffer(), 0, (int)content.Length);
						} catch (DecoderFallbackException) {
							return null;
						}
					case (byte)'\\':
						if (Index >= Bytes.Length) {
							return null;
						}
						byte escaped = Bytes[Index];
						Index++;
						switch (escaped) {
							case (byte)'"': content.WriteByte((byte)'"'); break;
							case (byte)'/': content.WriteByte((byte)'/'); break;
							case (byte)'\\': content.WriteByte((byte)'\\'); break;
							case (byte)'b': content.WriteByte(8); break;
							case (byte)'f': content.WriteByte(12); break;
							case (byte)'n': content.WriteByte(10); break;
							case (byte)'r': content.WriteByte(13); break;
							case (byte)'t': content.WriteByte(9); break;
							case (byte)'u':
								if (Hex4() is not { } first) {
									return null;
								}
								uint code = first;
								if (code is >= 0xD800 and <= 0xDBFF) {  // Surrogate pairs are allowed
									if (Index + 1 >= Bytes.Length || Bytes[Index] != '\\' || Bytes[Index + 1] != 'u') {
										return null;
									}
									Index += 2;
									if (Hex4() is not { } low || low is < 0xDC00 or > 0xDFFF) {
										return null;
									}
									code = 0x10000 + ((code - 0xD800) << 10) + (low - 0xDC00);
								}
								if (!Rune.TryCreate(code, out Rune rune)) {
									return null;
								}
								// Four bytes is the longest UTF-8 encoding of one scalar.
								content.Write(scalar, 0, rune.EncodeToUtf8(scalar));
								break;
							default: return null;
						}
						break;
					default:
						if (next < 0x20) {
							return null;  // Control characters must be escaped
						}
						content.WriteByte(next);
						break;
				}
			}
			return null;  // No closing quote
		}

		private uint? Hex4() {
			if (Index + 4 > Bytes.Length) {
				return null;
			}
			// AllowHexSpecifier alone admits only hex digits, so the four bytes must all be digits
			// for the parse to succeed.
			if (!uint.TryParse(Encoding.ASCII.GetString(Bytes, Index, 4),
				System.Globalization.NumberStyles.AllowHexSpecifier,
				System.Globalization.CultureInfo.InvariantCulture,
				out uint value)) {
				return null;
			}
			Index += 4;
			return value;
		}
	}
}
