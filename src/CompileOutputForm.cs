/*
 * Builds a dialog with a read-only, scrolling box of compiler output above a row of three buttons.
 * Each button carries its DialogResult, so clicking one closes a form shown with ShowDialog and
 * returns that answer. Callers fill the box through Output and switch the Ignore button on or off
 * through CanIgnore.
 */
using System.Collections.Specialized;
using System.Windows.Forms;

namespace ScriptServer
{
    // Shows the compiler's output; answers Abort, Ignore (warnings only) or Retry
    public class CompileOutputForm : Form
    {
        TextBox outputBox = new TextBox();
        Button ignoreButton;

        public CompileOutputForm()
        {
            Text = "Script compile output";
            Width = 700;
            outputBox.Multiline = true;
            outputBox.ReadOnly = true;
            outputBox.WordWrap = false;
            outputBox.ScrollBars = ScrollBars.Both;
            outputBox.Dock = DockStyle.Fill;
            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Bottom;
            buttons.AutoSize = true;
            foreach (DialogResult answer in new DialogResult[] { DialogResult.Abort, DialogResult.Ignore, DialogResult.Retry })
            {
                Button button = new Button();
                button.Text = answer.ToString();
                button.DialogResult = answer;
                buttons.Controls.Add(button);
                if (answer == DialogResult.Ignore)
                {
                    ignoreButton = button;
                }
            }
            // The Fill box is added before the Bottom panel because docking lays out later-added
            // controls first, so the panel takes the bottom edge and the box fills the rest.
            Controls.Add(outputBox);
            Controls.Add(buttons);
        }

        public StringCollection Output
        {
            set
            {
                string[] lines = new string[value.Count];
                value.CopyTo(lines, 0);
                outputBox.Lines = lines;
            }
        }

        public bool CanIgnore
        {
            set
            {
                ignoreButton.Enabled = value;
            }
        }
    }
}
