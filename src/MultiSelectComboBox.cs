using System;
using System.Windows.Forms;

namespace NR2003SeasonBuilder
{
    /// <summary>
    /// A combo box that never opens its own list. Clicks and keys raise PopupRequested so the owner
    /// can show a custom multi-select popup.
    /// </summary>
    internal sealed class MultiSelectComboBox : ComboBox
    {
        private bool popupMouseArmed;

        public event EventHandler PopupRequested;

        public MultiSelectComboBox()
        {
            DropDownStyle = ComboBoxStyle.DropDownList;
            IntegralHeight = true;
            // Mouse presses are not passed to the native combo box, which would open its own list
            // before OnMouseDown runs.
            SetStyle(ControlStyles.UserMouse, true);
        }

        /// <summary>
        /// Shows a summary by holding exactly one item, and selects it so the DropDownList style
        /// displays it.
        /// </summary>
        public void SetDisplayText(string text)
        {
            BeginUpdate();
            try
            {
                Items.Clear();
                Items.Add(text ?? String.Empty);
                SelectedIndex = 0;
            }
            finally { EndUpdate(); }
        }

        /// <summary>
        /// The base handler is skipped for the left button; with the UserMouse style set in the
        /// constructor, no drop-down list opens.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            if (e.Button == MouseButtons.Left)
            {
                popupMouseArmed = true;
                return;
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && popupMouseArmed)
            {
                popupMouseArmed = false;
                // Raised after the mouse message finishes, so the popup opens after the combo box
                // has handled the click.
                BeginInvoke(new Action(delegate()
                {
                    EventHandler handler = PopupRequested;
                    if (handler != null) handler(this, EventArgs.Empty);
                }));
                return;
            }
            popupMouseArmed = false;
            base.OnMouseUp(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Covers the usual Windows keys that open a drop-down, so the keyboard also opens the
            // custom popup.
            if (e.KeyCode == Keys.F4 || e.KeyCode == Keys.Space || e.KeyCode == Keys.Return || (e.Alt && e.KeyCode == Keys.Down))
            {
                EventHandler handler = PopupRequested;
                if (handler != null) handler(this, EventArgs.Empty);
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            base.OnKeyDown(e);
        }
    }
}
