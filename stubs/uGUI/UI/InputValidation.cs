// Part of the uGUI stand-in: the character rules of input fields (InputField and TextMeshPro's TMP_InputField),
// applied to each character that enters the text.
using System.Globalization;

namespace UnityEngine.UI
{
    internal static class InputValidation
    {
        internal enum Rule { None, Digit, Integer, Decimal, Alphanumeric, Name, EmailAddress }

        const string EmailSpecialCharacters = "!#$%&'*+-/=?^_`{|}~";

        /// <summary>The text an input field keeps for a value: no NUL characters, no line breaks or tabs on a single
        /// line, each character passed through the validator (a '\0' answer drops it), cut at the limit (0: none).</summary>
        public static string Process(string value, bool singleLine, System.Func<string, int, char, char> validator, int characterLimit)
        {
            value = (value ?? "").Replace("\0", "");
            if (singleLine) value = value.Replace("\n", "").Replace("\r", "").Replace("\t", "");
            if (validator != null)
            {
                var sb = new System.Text.StringBuilder(value.Length);
                foreach (char c in value)
                {
                    char accepted = validator(sb.ToString(), sb.Length, c);
                    if (accepted != '\0') sb.Append(accepted);
                }
                value = sb.ToString();
            }
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            return value;
        }

        /// <summary>The character to insert at pos of text under the rule, or '\0' to refuse it.</summary>
        public static char Validate(Rule rule, string text, int pos, char ch)
        {
            if (rule == Rule.None) return ch;
            switch (rule)
            {
                case Rule.Digit:
                    return ch >= '0' && ch <= '9' ? ch : '\0';
                case Rule.Integer:
                case Rule.Decimal:
                {
                    bool hasMinus = text.Length > 0 && text[0] == '-';
                    bool caretBeforeMinus = hasMinus && pos == 0;
                    if (caretBeforeMinus) return '\0';
                    if (ch >= '0' && ch <= '9') return ch;
                    if (ch == '-' && pos == 0 && !hasMinus) return ch;
                    if (rule == Rule.Decimal)
                    {
                        string separator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                        if ((ch == '.' || ch == ',' || separator.IndexOf(ch) >= 0) && text.IndexOf('.') < 0 && text.IndexOf(',') < 0
                            && (separator.Length == 0 || text.IndexOf(separator, System.StringComparison.Ordinal) < 0))
                            return ch;
                    }
                    return '\0';
                }
                case Rule.Alphanumeric:
                    return (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') ? ch : '\0';
                case Rule.Name:
                {
                    // Words start with a capital letter and go on in lower case; one space or apostrophe between letters.
                    char prev = pos > 0 && pos <= text.Length ? text[pos - 1] : ' ';
                    char next = pos < text.Length ? text[pos] : '\n';
                    if (char.IsLetter(ch))
                    {
                        if (char.IsLower(ch) && prev == ' ') return char.ToUpper(ch);
                        if (char.IsUpper(ch) && prev != ' ' && prev != '\'') return char.ToLower(ch);
                        return ch;
                    }
                    if (ch == '\'')
                        return prev != ' ' && prev != '\'' && next != '\'' && text.IndexOf('\'') < 0 ? ch : '\0';
                    if (ch == ' ')
                        return pos != 0 && prev != ' ' && prev != '\'' && next != ' ' && next != '\'' ? ch : '\0';
                    return '\0';
                }
                case Rule.EmailAddress:
                {
                    if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9')) return ch;
                    if (ch == '@') return text.IndexOf('@') == -1 ? ch : '\0';
                    if (EmailSpecialCharacters.IndexOf(ch) != -1) return ch;
                    if (ch == '.')
                    {
                        char prev = pos > 0 && pos <= text.Length ? text[pos - 1] : ' ';
                        char next = pos < text.Length ? text[pos] : '\n';
                        return prev != '.' && next != '.' ? ch : '\0';
                    }
                    return '\0';
                }
            }
            return ch;
        }
    }
}
