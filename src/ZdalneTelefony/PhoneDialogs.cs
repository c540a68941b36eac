using System;
using System.Windows.Forms;

namespace ZdalneTelefony
{
    // PLACEHOLDER: replaced by the real dialogs.
    public class CreatePhoneDialog : Form { public Phone Result; public bool Advanced; }
    public class PhoneDialog : Form { public Phone Result; public PhoneDialog(Phone phone, bool isNew = false) { } }
    public class FlashDialog : Form { public string SelectedImageId; }
}
