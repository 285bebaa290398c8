// Stand-in for the outside QWhale syntax-editor control: a multi-line TextBox with the members the
// console's query dialog uses. Text, selection, font, word wrap and MaxLength are the TextBox's;
// the lexer, gutter and syntax painting settings are kept and have no effect.
using System.ComponentModel;
using System.Windows.Forms;
using QWhale.Syntax.Parsers;

namespace QWhale.Editor
{
    public class SyntaxEdit : TextBox
    {
        private readonly Gutter gutter = new Gutter();
        private readonly Selection selection;

        public SyntaxEdit(IContainer container)
        {
            selection = new Selection(this);
            Multiline = true;
            AcceptsReturn = true;
            AcceptsTab = true;
            ScrollBars = ScrollBars.Both;
            WordWrap = false;
            if (container != null)
            {
                container.Add(this);
            }
        }

        public Gutter Gutter
        {
            get { return gutter; }
        }

        public MSSQLParser Lexer { get; set; }

        public Selection Selection
        {
            get { return selection; }
        }

        public bool DisableSyntaxPaint { get; set; }
    }
}
