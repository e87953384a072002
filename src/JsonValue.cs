/*
 * Reads the plug-in's config text into an immutable tree of JsonValue nodes and gives typed access
 * that returns null on a kind mismatch. Parse drives a recursive-descent reader: each Parse*
 * helper takes the text and a shared cursor by ref, starts on the character ParseValue peeked, and
 * leaves the cursor just past what it consumed. SkipWhitespace runs before every token, which is
 * where // comments drop out. Error turns a cursor into a 1-based line and column for the
 * FormatException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DSPCustomRecipes
{
    /// <summary>
    /// 配置文件用的 JSON 值：标准 JSON，另外允许 // 行注释。
    /// </summary>
    public sealed class JsonValue
    {
        /// <summary>
        /// Holds a string, a boxed double, a boxed bool, a List&lt;JsonValue&gt; for arrays, an
        /// ordered member list for objects, or null; Kind says which, and every accessor relies on
        /// that pairing.
        /// </summary>
        private readonly object _value;

        /// <summary>
        /// Private, so only the parser builds nodes and Kind always matches the payload.
        /// </summary>
        private JsonValue(JsonKind kind, object value)
        {
            Kind = kind;
            _value = value;
        }

        public JsonKind Kind { get; }

        public bool IsNull => Kind == JsonKind.Null;

        /// <summary>对象的成员，保持文件中的顺序；不是对象时为 null。</summary>
        public List<KeyValuePair<string, JsonValue>> ObjectValue => _value as List<KeyValuePair<string, JsonValue>>;

        /// <summary>
        /// The member with this key, or null when it is absent or this is not an object. When a key
        /// is written twice, the later value wins.
        /// </summary>
        public JsonValue Get(string key)
        {
            List<KeyValuePair<string, JsonValue>> members = ObjectValue;
            if (members == null)
            {
                return null;
            }
            for (int i = members.Count - 1; i >= 0; i--)
            {
                // Keys compare ordinally and case-sensitively, so "Name" does not find "name".
                if (members[i].Key == key)
                {
                    return members[i].Value;
                }
            }
            return null;
        }

        public List<JsonValue> AsArray()
        {
            return _value as List<JsonValue>;
        }

        public double? AsNumber()
        {
            // Unboxes the stored double; any other kind gives null rather than a cast error.
            return Kind == JsonKind.Number ? (double)_value : (double?)null;
        }

        /// <summary>Only integral numbers within the int range read as an int; 2.5 gives null.</summary>
        public int? AsInt()
        {
            double? number = AsNumber();
            // The floor test rejects fractions and the range tests reject anything beyond int: 3e9
            // gives null, -2 gives -2.
            if (number == null || number.Value != Math.Floor(number.Value) || number.Value < int.MinValue || number.Value > int.MaxValue)
            {
                return null;
            }
            return (int)number.Value;
        }

        public bool? AsBool()
        {
            return Kind == JsonKind.Bool ? (bool)_value : (bool?)null;
        }

        /// <summary>
        /// A string's text, a number's invariant text (1001 gives "1001", 0.5 gives "0.5"), or
        /// "true"/"false" for a bool; anything else gives the fallback.
        /// </summary>
        public string AsString(string fallback)
        {
            switch (Kind)
            {
                case JsonKind.String:
                    return (string)_value;
                case JsonKind.Number:
                    return ((double)_value).ToString(CultureInfo.InvariantCulture);
                case JsonKind.Bool:
                    return (bool)_value ? "true" : "false";
                default:
                    return fallback;
            }
        }

        // ----------------------------------------------------------------- 解析

        /// <summary>解析整段文本；格式错误时抛出 FormatException，并指出出错的行与列。</summary>
        public static JsonValue Parse(string text)
        {
            int pos = 0;
            // ParseValue skips space and comments before the root; the ones after it are skipped
            // here, so only real leftovers, such as a second ']', are an error.
            JsonValue value = ParseValue(text, ref pos);
            SkipWhitespace(text, ref pos);
            if (pos < text.Length)
            {
                throw Error(text, pos, "值的后面还有多余的内容");
            }
            return value;
        }

        private static JsonValue ParseValue(string text, ref int pos)
        {
            SkipWhitespace(text, ref pos);
            // At the end of text Peek gives '\0', which no branch below takes, so empty input
            // reaches the final throw with the unexpected-end message.
            char c = Peek(text, pos);
            if (c == '{')
            {
                return ParseObject(text, ref pos);
            }
            if (c == '[')
            {
                return ParseArray(text, ref pos);
            }
            if (c == '"')
            {
                return new JsonValue(JsonKind.String, ParseString(text, ref pos));
            }
            // A number must start with '-' or a digit; "+1" and ".5" fall through to the error.
            if (c == '-' || (c >= '0' && c <= '9'))
            {
                return ParseNumber(text, ref pos);
            }
            // TryLiteral matches a prefix only, so "trueX" reads as true and the stray X fails
            // later at the separator or trailing check.
            if (TryLiteral(text, ref pos, "true"))
            {
                return new JsonValue(JsonKind.Bool, true);
            }
            if (TryLiteral(text, ref pos, "false"))
            {
                return new JsonValue(JsonKind.Bool, false);
            }
            if (TryLiteral(text, ref pos, "null"))
            {
                return new JsonValue(JsonKind.Null, null);
            }
            throw Error(text, pos, pos < text.Length ? $"无法识别的字符 '{c}'" : "文本意外结束");
        }

        private static JsonValue ParseObject(string text, ref int pos)
        {
            var members = new List<KeyValuePair<string, JsonValue>>();
            pos++;
            SkipWhitespace(text, ref pos);
            if (Peek(text, pos) == '}')
            {
                pos++;
                return new JsonValue(JsonKind.Object, members);
            }
            while (true)
            {
                SkipWhitespace(text, ref pos);
                // A comma followed by '}' lands here and fails: { "name": "x", } reports a missing
                // quoted key.
                if (Peek(text, pos) != '"')
                {
                    throw Error(text, pos, "应为带引号的键名");
                }
                string key = ParseString(text, ref pos);
                SkipWhitespace(text, ref pos);
                Expect(text, ref pos, ':', "应为 ':'");
                // Duplicate keys are all kept in file order, and Get picks the last one.
                members.Add(new KeyValuePair<string, JsonValue>(key, ParseValue(text, ref pos)));
                SkipWhitespace(text, ref pos);
                if (Peek(text, pos) != ',')
                {
                    Expect(text, ref pos, '}', "应为 ',' 或 '}'");
                    return new JsonValue(JsonKind.Object, members);
                }
                pos++;
            }
        }

        private static JsonValue ParseArray(string text, ref int pos)
        {
            var items = new List<JsonValue>();
            // Steps over '['; a trailing comma, as in [1,], fails in ParseValue on the ']'.
            pos++;
            SkipWhitespace(text, ref pos);
            if (Peek(text, pos) == ']')
            {
                pos++;
                return new JsonValue(JsonKind.Array, items);
            }
            while (true)
            {
                items.Add(ParseValue(text, ref pos));
                SkipWhitespace(text, ref pos);
                if (Peek(text, pos) != ',')
                {
                    Expect(text, ref pos, ']', "应为 ',' 或 ']'");
                    return new JsonValue(JsonKind.Array, items);
                }
                pos++;
            }
        }

        private static string ParseString(string text, ref int pos)
        {
            // start marks the opening quote, so an unclosed string reports where it began.
            int start = pos;
            pos++;
            var sb = new StringBuilder();
            while (pos < text.Length)
            {
                char c = text[pos++];
                if (c == '"')
                {
                    return sb.ToString();
                }
                if (c != '\\')
                {
                    // Every character other than the quote and the backslash, line breaks
                    // included, is copied as it is.
                    sb.Append(c);
                    continue;
                }
                // Peek past the end gives '\0', which the default case rejects as an invalid
                // escape.
                char escape = Peek(text, pos++);
                switch (escape)
                {
                    case '"':
                    case '\\':
                    case '/':
                        sb.Append(escape);
                        break;
                    case 'b':
                        sb.Append('\b');
                        break;
                    case 'f':
                        sb.Append('\f');
                        break;
                    case 'n':
                        sb.Append('\n');
                        break;
                    case 'r':
                        sb.Append('\r');
                        break;
                    case 't':
                        sb.Append('\t');
                        break;
                    case 'u':
                        // Needs exactly four hex digits with no sign; a surrogate pair comes as
                        // two escapes, each appended as one UTF-16 unit.
                        if (pos + 4 > text.Length || !ushort.TryParse(text.Substring(pos, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out ushort code))
                        {
                            // pos - 2 points back at the backslash, since pos has moved past both
                            // it and the 'u'.
                            throw Error(text, pos - 2, "无效的 \\u 转义");
                        }
                        sb.Append((char)code);
                        pos += 4;
                        break;
                    default:
                        throw Error(text, pos - 2, "无效的转义字符");
                }
            }
            throw Error(text, start, "字符串缺少结束的引号");
        }

        private static JsonValue ParseNumber(string text, ref int pos)
        {
            int start = pos;
            // Takes the longest run of digits and +-.eE and lets double.TryParse judge it, so
            // "1-2" is an invalid number and 007 reads as 7.
            while (pos < text.Length && ((text[pos] >= '0' && text[pos] <= '9') || "+-.eE".IndexOf(text[pos]) >= 0))
            {
                pos++;
            }
            if (!double.TryParse(text.Substring(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
            {
                throw Error(text, start, "无效的数字");
            }
            return new JsonValue(JsonKind.Number, number);
        }

        private static bool TryLiteral(string text, ref int pos, string word)
        {
            // Near the end of the text, the shorter remaining part simply compares unequal to the
            // word.
            if (string.CompareOrdinal(text, pos, word, 0, word.Length) != 0)
            {
                return false;
            }
            pos += word.Length;
            return true;
        }

        /// <summary>Skips white space and // comments, which run to the end of the line.</summary>
        private static void SkipWhitespace(string text, ref int pos)
        {
            while (pos < text.Length)
            {
                if (char.IsWhiteSpace(text[pos]))
                {
                    pos++;
                }
                else if (text[pos] == '/' && Peek(text, pos + 1) == '/')
                {
                    // A comment stops before its '\n', which the next pass consumes as white
                    // space; a lone '/' ends the skip and fails in the caller.
                    while (pos < text.Length && text[pos] != '\n')
                    {
                        pos++;
                    }
                }
                else
                {
                    break;
                }
            }
        }

        private static char Peek(string text, int pos)
        {
            // '\0' stands for the end of text, so callers can peek without a bounds check.
            return pos < text.Length ? text[pos] : '\0';
        }

        private static void Expect(string text, ref int pos, char c, string message)
        {
            if (Peek(text, pos) != c)
            {
                throw Error(text, pos, message);
            }
            pos++;
        }

        private static FormatException Error(string text, int pos, string message)
        {
            // Counts 1-based lines and columns over the characters before pos, with '\r' counted
            // as a column. For {"a": 1 "b": 2} the missing comma is found at index 8, which gives
            // column 9.
            int line = 1;
            int column = 1;
            for (int i = 0; i < pos && i < text.Length; i++)
            {
                if (text[i] == '\n')
                {
                    line++;
                    column = 1;
                }
                else
                {
                    column++;
                }
            }
            return new FormatException($"JSON 格式错误（第 {line} 行第 {column} 列）：{message}");
        }
    }
}
