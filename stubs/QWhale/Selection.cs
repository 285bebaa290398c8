// Stand-in for the outside QWhale syntax-editor control (built on a TextBox): the editor's
// selection, read from the TextBox.
namespace QWhale.Editor
{
    public class Selection
    {
        private readonly SyntaxEdit owner;

        internal Selection(SyntaxEdit owner)
        {
            this.owner = owner;
        }

        public string SelectedText
        {
            get { return owner.SelectedText; }
        }
    }
}
