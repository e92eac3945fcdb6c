// Stand-in for the netDxf library (not served here): a multiline MTEXT entity; PlainText drops its formatting codes.
using System;
using System.Text;

namespace netDxf.Entities
{
    public class MText : EntityObject
    {
        public Vector3 Position { get; internal set; }
        public string Value { get; internal set; }

        public string PlainText()
        {
            if (string.IsNullOrEmpty(Value)) return string.Empty;
            StringBuilder text = new StringBuilder();
            string value = Value;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '{' || c == '}') continue;
                if (c != '\\' || i + 1 >= value.Length) { text.Append(c); continue; }
                char code = value[++i];
                switch (code)
                {
                    case 'P': text.Append(Environment.NewLine); break;
                    case '~': text.Append(' '); break;
                    case '\\': case '{': case '}': text.Append(code); break;
                    case 'L': case 'l': case 'O': case 'o': case 'K': case 'k': break;
                    case 'S':
                        // Stacked text a^b; or a/b; reads as a/b.
                        int stackEnd = value.IndexOf(';', i);
                        if (stackEnd < 0) stackEnd = value.Length;
                        text.Append(value.Substring(i + 1, stackEnd - i - 1).Replace('^', '/').Replace('#', '/'));
                        i = stackEnd;
                        break;
                    default:
                        // Codes with an argument (\A1; \C1; \fArial|b0; \H2.5x; \Q0; \T1; \W1;) end at ';'.
                        int end = value.IndexOf(';', i);
                        i = end < 0 ? value.Length : end;
                        break;
                }
            }
            return text.ToString();
        }
    }
}
