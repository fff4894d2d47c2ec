// Stand-in for Encoder.JavaScriptEncode of the AntiXSS library, which no registry serves here:
// written from its caller's needs, it returns a quoted JavaScript string literal that can end
// neither the literal nor the script block around it.
using System.Text;

namespace Microsoft.Security.Application {
    public static class Encoder {
        /// <summary>
        /// ASCII letters, digits and a few harmless marks stay; every other character (quotes,
        /// backslash, &lt;, &gt;, &amp;, line breaks, controls, non-ASCII) becomes \uXXXX.
        /// </summary>
        public static string JavaScriptEncode(string input) {
            var sb = new StringBuilder("'");
            foreach (char c in input ?? string.Empty) {
                if ((c < 128 && char.IsLetterOrDigit(c)) || " ,.-_/:?=%#".IndexOf(c) >= 0) {
                    sb.Append(c);
                }
                else {
                    sb.AppendFormat("\\u{0:X4}", (int)c);
                }
            }
            return sb.Append("'").ToString();
        }
    }
}
