using System;
using System.Windows.Forms;

namespace ZdalneTelefony
{
    // PLACEHOLDER: replaced by the real panel.
    public class OperatorPanelDialog : Form { public OperatorPanelDialog(Action<string> openPhone) { } }
}
