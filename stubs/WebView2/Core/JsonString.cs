// Stand-in for the WebView2 runtime (a renderer), not the real thing: the JSON string-literal
// handling that web messages need (a page posting a string yields a JSON string literal).

using System.Globalization;
using System.Text;

namespace Microsoft.Web.WebView2.Core
{
    internal static class JsonString
    {
        /// <summary>The JSON string literal for text, quotes included.</summary>
        public static string Encode(string text)
        {
            var json = new StringBuilder("\"");
            foreach (char c in text ?? "")
            {
                switch (c)
                {
                    case '"': json.Append("\\\""); break;
                    case '\\': json.Append("\\\\"); break;
                    case '\n': json.Append("\\n"); break;
                    case '\r': json.Append("\\r"); break;
                    case '\t': json.Append("\\t"); break;
                    case '\b': json.Append("\\b"); break;
                    case '\f': json.Append("\\f"); break;
                    default:
                        if (c < ' ')
                            json.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else
                            json.Append(c);
                        break;
                }
            }
            return json.Append('"').ToString();
        }

        /// <summary>
        /// Decodes json when it is a single JSON string literal; false for anything else (objects,
        /// numbers, malformed text).
        /// </summary>
        public static bool TryDecode(string json, out string text)
        {
            text = null;
            string s = (json ?? "").Trim();
            if (s.Length < 2 || s[0] != '"' || s[s.Length - 1] != '"')
                return false;

            var result = new StringBuilder();
            for (int i = 1; i < s.Length - 1; i++)
            {
                char c = s[i];
                if (c == '"' || c < ' ')
                    return false;
                if (c != '\\')
                {
                    result.Append(c);
                    continue;
                }
                if (++i >= s.Length - 1)
                    return false;
                switch (s[i])
                {
                    case '"': result.Append('"'); break;
                    case '\\': result.Append('\\'); break;
                    case '/': result.Append('/'); break;
                    case 'b': result.Append('\b'); break;
                    case 'f': result.Append('\f'); break;
                    case 'n': result.Append('\n'); break;
                    case 'r': result.Append('\r'); break;
                    case 't': result.Append('\t'); break;
                    case 'u':
                        // The four hex digits must lie before the closing quote.
                        if (i + 4 > s.Length - 2 ||
                            !int.TryParse(s.Substring(i + 1, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int code))
                            return false;
                        result.Append((char)code);
                        i += 4;
                        break;
                    default:
                        return false;
                }
            }
            text = result.ToString();
            return true;
        }
    }
}
