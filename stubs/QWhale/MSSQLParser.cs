// Stand-in for the outside QWhale syntax-editor control (built on a TextBox): the T-SQL parser
// that the query dialog hands to its editor. It keeps the values set on it and parses nothing.
namespace QWhale.Syntax.Parsers
{
    public class MSSQLParser
    {
        public char[] CodeCompletionChars { get; set; }

        public int DefaultState { get; set; }

        public SyntaxOptions Options { get; set; }

        public string XmlScheme { get; set; }
    }
}
