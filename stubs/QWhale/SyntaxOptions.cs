// Stand-in for the outside QWhale syntax-editor control (built on a TextBox): the parser options
// that the console's query dialog sets. No syntax work is done.
using System;

namespace QWhale.Syntax
{
    [Flags]
    public enum SyntaxOptions
    {
        None = 0,
        Outline = 1,
        SmartIndent = 2,
        CodeCompletion = 4,
        SyntaxErrors = 8
    }
}
