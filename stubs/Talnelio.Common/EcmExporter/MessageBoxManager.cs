// Stand-in for the host's framework (Talnelio.Common.EcmExporter.MessageBoxes): the wizard's message boxes.
using System.Windows.Forms;

namespace Talnelio.Common.EcmExporter.MessageBoxes
{
    public class MessageBoxManager
    {
        public static MessageBoxManager Instance { get; } = new MessageBoxManager();

        public DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(owner, text, caption, buttons, icon);
        }

        public DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            return MessageBox.Show(owner, text, caption, buttons, icon, defaultButton);
        }
    }
}
