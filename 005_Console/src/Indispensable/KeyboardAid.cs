using System.Windows.Forms;

namespace Indispensable
{
    /// <summary>
    /// State of keyboard keys at the moment asked.
    /// </summary>
    public static class KeyboardAid
    {
        /// <summary>
        /// State of one key.
        /// </summary>
        public struct KeyState
        {
            private readonly bool _isPressed;

            internal KeyState(bool isPressed)
            {
                _isPressed = isPressed;
            }

            public bool IsPressed
            {
                get { return _isPressed; }
            }
        }

        /// <summary>
        /// Whether the key is held down. The modifier keys are read from Control.ModifierKeys,
        /// which Windows Forms keeps on every platform.
        /// </summary>
        public static KeyState GetKeyState(Keys key)
        {
            Keys modifiers = Control.ModifierKeys;
            switch (key)
            {
                case Keys.ShiftKey:
                case Keys.Shift:
                    return new KeyState((modifiers & Keys.Shift) != 0);
                case Keys.ControlKey:
                case Keys.Control:
                    return new KeyState((modifiers & Keys.Control) != 0);
                case Keys.Menu:
                case Keys.Alt:
                    return new KeyState((modifiers & Keys.Alt) != 0);
                default:
                    return new KeyState(false);
            }
        }
    }
}
