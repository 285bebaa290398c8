// Stand-in for the outside QWhale syntax-editor control (built on a TextBox): what the editor's
// gutter is asked to paint. The TextBox has no gutter, so nothing is painted.
using System;

namespace QWhale.Editor
{
    [Flags]
    public enum GutterOptions
    {
        None = 0,
        PaintLineNumbers = 1,
        PaintLineModificators = 2,
        PaintUsingGradient = 4
    }
}
