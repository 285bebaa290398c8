// Stand-in for the outside QWhale syntax-editor control (built on a TextBox): the editor's gutter
// settings, kept but not painted.
using System.Drawing;

namespace QWhale.Editor
{
    public class Gutter
    {
        public Color LineModificatorChangedColor { get; set; }

        public Color LineModificatorSavedColor { get; set; }

        public GutterOptions Options { get; set; }
    }
}
