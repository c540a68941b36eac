/*
 * Collects a phone's LAN address, two separate ports and an optional six-digit pairing code for
 * wireless ADB over TLS, then runs one discovery, pair-and-connect or connect attempt on a
 * BackgroundWorker. Button clicks go through StartDiscovery or StartConnection, which validate
 * input and call Start; DoWork calls the WirelessAdb methods off the UI thread and packs the
 * outcome into a Response; Completed re-enables the controls and shows the message, fills the
 * service list or closes the dialog with OK. The busy flag blocks new operations, service
 * selection, Cancel and user closing while the worker runs. The pairing code is read into char
 * arrays rather than strings, the code box is cleared at almost every step, and the arrays are
 * zeroed once they are no longer needed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZdalneTelefony {
    /// <summary>
    /// Modal dialog whose public Result is assigned only just before it closes with DialogResult.OK
    /// after a successful connection.
    /// </summary>
    public class WirelessDialog : Form {
        /// <summary>
        /// Input handed to the worker: Discover selects the mDNS listing and ignores the rest,
        /// otherwise Pair decides whether pairing runs before connecting; Code holds the digits and
        /// is zeroed in DoWork's finally.
        /// </summary>
        private sealed class Request { public bool Discover; public bool Pair; public string Host; public string Name; public int PairPort; public int ConnectionPort; public char[] Code; }
        /// <summary>
        /// Worker output: a non-null Services marks a discovery result for Completed, otherwise
        /// Success and Phone decide whether the dialog closes.
        /// </summary>
        private sealed class Response { public Phone Phone; public List<WirelessService> Services; public string Message; public bool Success; }

        private TextBox hostBox, pairPortBox, connectionPortBox, codeBox, nameBox;
        private ComboBox servicesBox;
        private Label status;
        private Button refreshButton, pairButton, connectButton, cancelButton;
        private BackgroundWorker worker;
        /// <summary>
        /// busy is true from Start until Completed; selectingService stops hostBox's TextChanged
        /// reset while SelectService writes the host itself.
        /// </summary>
        private bool busy, selectingService;
        public Phone Result;

        /// <summary>
        /// Taking a char[] out buffer lets the text box contents land in an array that can be
        /// zeroed, without building a managed string.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr SendMessageW(IntPtr window, uint message, IntPtr capacity, [Out] char[] buffer);

        public WirelessDialog() {
            Text = "XPhone · Bezprzewodowy Android (TLS)"; ClientSize = new Size(740, 696);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent; AutoScaleMode = AutoScaleMode.Font; BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.Ui(10); Icon = Theme.MakeIcon();
            AddLabel("Android bez kabla · ADB TLS", 24, 18, 690, 38, Theme.Text, true);
            AddLabel("Android 11 lub nowszy. Komputer i telefon muszą być w tej samej zaufanej sieci LAN. Na telefonie ręcznie włącz: Ustawienia > Opcje programistyczne > Debugowanie bezprzewodowe > Sparuj urządzenie za pomocą kodu parowania.", 24, 66, 690, 76, Theme.Muted);
            AddLabel("Nie jest potrzebne początkowe połączenie USB. Potrzebne są zgoda użytkownika na telefonie i dostęp sieciowy. To nie obsługa iPhone'a, obejście autoryzacji ani pełne klonowanie telefonu. Nie wystawiaj ADB do internetu.", 24, 145, 690, 66, Theme.Warn);
            AddLabel("Nazwa połączenia (opcjonalna; domyślnie rzeczywisty model)", 24, 218, 690, 23, Theme.Muted); nameBox = AddInput(24, 242, 690); nameBox.MaxLength = 100;
            AddLabel("Adres IP telefonu w LAN (bez portu)", 24, 280, 400, 23, Theme.Muted); hostBox = AddInput(24, 304, 400); hostBox.MaxLength = 45;
            AddLabel("Port POŁĄCZENIA", 448, 280, 266, 23, Theme.Muted); connectionPortBox = AddInput(448, 304, 266); connectionPortBox.MaxLength = 5;
            AddLabel("Port PAROWANIA (okno z kodem)", 24, 342, 330, 23, Theme.Muted); pairPortBox = AddInput(24, 366, 330); pairPortBox.MaxLength = 5;
            AddLabel("Kod parowania · 6 cyfr", 378, 342, 336, 23, Theme.Muted); codeBox = AddInput(378, 366, 336);
            // Only digits and control keys such as Backspace get through, so with MaxLength 6 the
            // box holds at most six digits.
            codeBox.MaxLength = 6; codeBox.KeyPress += delegate(object sender, KeyPressEventArgs e) { if (!char.IsControl(e.KeyChar) && (e.KeyChar < '0' || e.KeyChar > '9')) e.Handled = true; };
            codeBox.UseSystemPasswordChar = true;
            // With shortcuts off, drag-and-drop off and an empty context menu replacing the
            // default one, pasting is shut off and the code has to be typed.
            codeBox.ShortcutsEnabled = false;
            codeBox.AllowDrop = false;
            codeBox.ContextMenuStrip = new ContextMenuStrip();
            // A hand-edited host means a different device, so its ports and code are dropped.
            hostBox.TextChanged += delegate { if (!selectingService) { pairPortBox.Clear(); connectionPortBox.Clear(); ClearCode(); } };
            AddLabel("Port połączenia jest na głównym ekranie „Debugowanie bezprzewodowe”; port parowania jest w oknie z kodem. Nie zamieniaj ich. Kod zostanie wyczyszczony po użyciu; brak automatycznych ponowień.", 24, 404, 690, 58, Theme.Muted);
            AddLabel("Wykryte usługi TLS (mDNS) · wybór wypełnia tylko właściwy port", 24, 466, 690, 23, Theme.Muted);
            servicesBox = new ComboBox(); servicesBox.DropDownStyle = ComboBoxStyle.DropDownList; servicesBox.SetBounds(24, 490, 540, 30); Theme.StyleInput(servicesBox); servicesBox.DropDownWidth = 900; Controls.Add(servicesBox); servicesBox.SelectedIndexChanged += SelectService;
            refreshButton = AddButton("Odśwież mDNS", 574, 488, 140, false); refreshButton.Click += delegate { StartDiscovery(); };
            status = AddLabel("Wpisz IP i osobne porty. „Odśwież mDNS” tylko odczytuje listę usług; niczego nie paruje.", 24, 536, 690, 84, Theme.Muted);
            // Ignored while busy; SetBusy also disables the button then.
            cancelButton = AddButton("Anuluj", 24, 638, 110, false); cancelButton.Click += delegate { if (!busy) { ClearCode(); DialogResult = DialogResult.Cancel; Close(); } };
            connectButton = AddButton("Połącz (już sparowany)", 256, 638, 224, false); connectButton.Click += delegate { StartConnection(false); };
            pairButton = AddButton("Sparuj i połącz", 492, 638, 222, true); pairButton.Click += delegate { StartConnection(true); };
            AcceptButton = pairButton; CancelButton = cancelButton; Load += delegate { Theme.UseDarkTitle(this); };
            // Only user-initiated closing is refused during an operation; any close that goes
            // ahead still wipes the code box.
            FormClosing += delegate(object sender, FormClosingEventArgs e) {
                if (busy && e.CloseReason == CloseReason.UserClosing) {
                    e.Cancel = true;
                    SetStatus("Trwa pojedyncza operacja ADB z limitem czasu. Poczekaj na wynik; nie ponawiam automatycznie.", Theme.Warn);
                    return;
                }
                ClearCode();
            };
            // DoWork runs off the UI thread, Completed back on it.
            worker = new BackgroundWorker(); worker.DoWork += DoWork; worker.RunWorkerCompleted += Completed;
        }

        /// <summary>
        /// The title flag switches to a 20-point bold font; the label is returned so status can
        /// keep a reference.
        /// </summary>
        private Label AddLabel(string text, int x, int y, int width, int height, Color color, bool title = false) { Label label = new Label(); label.Text = text; label.ForeColor = color; label.SetBounds(x, y, width, height); if (title) label.Font = Theme.Ui(20, true); Controls.Add(label); return label; }
        private TextBox AddInput(int x, int y, int width) { TextBox box = new TextBox(); box.SetBounds(x, y, width, 29); Theme.StyleInput(box); Controls.Add(box); return box; }
        private Button AddButton(string text, int x, int y, int width, bool primary) { Button button = new Button(); button.Text = text; button.SetBounds(x, y, width, 38); button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderColor = Theme.Line; button.BackColor = primary ? Theme.Accent : Theme.Card2; button.ForeColor = primary ? Theme.Bg : Theme.Text; button.UseVisualStyleBackColor = false; Controls.Add(button); return button; }
        private void SetStatus(string text, Color color) { status.Text = text; status.ForeColor = color; }

        /// <summary>
        /// Guarded because Dispose and FormClosing can call it when the box is already gone;
        /// ClearUndo drops the undo buffer so the old digits cannot be brought back with undo.
        /// </summary>
        private void ClearCode() {
            if (codeBox != null && !codeBox.IsDisposed) { codeBox.Clear(); codeBox.ClearUndo(); }
        }

        /// <summary>
        /// Reads the box with WM_GETTEXT into a seven-character buffer and returns exactly six
        /// characters, or an empty array for any other count.
        /// </summary>
        private char[] TakeCode() {
            char[] buffer = new char[7];
            try {
                // Nadmiarowy bufor wykrywa TextLength > 6, zanim jakikolwiek string zostanie zbudowany dla ADB.
                int copied = SendMessageW(codeBox.Handle, 0x000D, new IntPtr(buffer.Length), buffer).ToInt32();
                // Example: "123456" returns 6 and is copied out; "12345" returns 5 and yields an
                // empty array.
                if (copied != 6) return new char[0];
                char[] result = new char[6];
                Array.Copy(buffer, result, 6);
                return result;
            }
            finally { Array.Clear(buffer, 0, buffer.Length); ClearCode(); }
        }

        /// <summary>
        /// Discovery sends no code, yet any typed code is still cleared so it does not linger.
        /// </summary>
        private void StartDiscovery() { if (busy) return; ClearCode(); Start(new Request { Discover = true }, "Odczytuję usługi mDNS. Nie wysyłam kodu i nie łączę telefonu…"); }
        /// <summary>
        /// Validates the fields, builds a Request and starts the worker; on any early return the
        /// code array is zeroed in the finally.
        /// </summary>
        private void StartConnection(bool pair) {
            if (busy) return;
            char[] code = null; bool started = false;
            try {
                // The code is taken before validation, so the box is emptied even when a later
                // check fails.
                if (pair) code = TakeCode(); else ClearCode();
                string host, error; int connectionPort, pairPort = 0;
                if (!WirelessAdb.TryValidateHost(hostBox.Text, out host, out error)) { SetStatus(error, Theme.Warn); return; }
                if (!WirelessAdb.TryValidatePort(connectionPortBox.Text.Trim(), out connectionPort)) { SetStatus("Wpisz osobny port POŁĄCZENIA (1–65535) z głównego ekranu debugowania bezprzewodowego.", Theme.Warn); return; }
                if (pair && !WirelessAdb.TryValidatePort(pairPortBox.Text.Trim(), out pairPort)) { SetStatus("Wpisz port PAROWANIA (1–65535) widoczny w oknie z kodem parowania.", Theme.Warn); return; }
                if (pair && !WirelessAdb.IsValidPairingCode(code)) { SetStatus("Wpisz aktualny sześciocyfrowy kod parowania z telefonu. Pole jest czyszczone po każdej próbie.", Theme.Warn); return; }
                // pairPort stays 0 when not pairing, so this check only applies with pair; both
                // ports 37000 would be rejected.
                if (pair && pairPort == connectionPort) { SetStatus("Podano identyczne porty. Sprawdź telefon: parowanie i połączenie TLS używają oddzielnych portów.", Theme.Warn); return; }
                Request request = new Request();
                request.Pair = pair; request.Code = code; request.Host = host; request.PairPort = pairPort; request.ConnectionPort = connectionPort; request.Name = nameBox.Text.Trim();
                Start(request, pair ? "Jedna próba parowania TLS, potem sprawdzenie połączenia i modelu. Może to potrwać około minuty…" : "Sprawdzam połączenie, stan „device” i rzeczywisty model. Może to potrwać do minuty…");
                // From here the worker owns the code array and DoWork zeroes it; started stays
                // false if Start rethrows, leaving the finally to zero it.
                started = true;
            } catch { SetStatus("Nie udało się rozpocząć operacji. Kod został wyczyszczony; sprawdź pola i wpisz nowy kod, jeśli chcesz ponowić.", Theme.Warn); }
            finally { if (!started && code != null) Array.Clear(code, 0, code.Length); }
        }

        /// <summary>
        /// Copies a discovered service's host and port into the fields, putting the port in the
        /// pairing or connection box according to IsPairing.
        /// </summary>
        private void SelectService(object sender, EventArgs e) {
            WirelessService service = servicesBox.SelectedItem as WirelessService;
            if (service == null || busy) return;
            string currentHost, currentError;
            // Ports are kept only when the current host is valid and equals the service host, so
            // picking the pairing service and then the connection service of one phone fills both
            // boxes.
            if (!WirelessAdb.TryValidateHost(hostBox.Text, out currentHost, out currentError) || currentHost != service.Host) { pairPortBox.Clear(); connectionPortBox.Clear(); ClearCode(); }
            ClearCode();
            selectingService = true;
            // The try/finally resets the flag even if setting the text throws.
            try { hostBox.Text = service.Host; }
            finally { selectingService = false; }
            if (service.IsPairing) pairPortBox.Text = service.Port.ToString();
            else connectionPortBox.Text = service.Port.ToString();
            SetStatus(service.IsPairing ? "Uzupełniono port PAROWANIA. Wpisz nowy kod z telefonu oraz osobny port POŁĄCZENIA." : "Uzupełniono port POŁĄCZENIA. Jeśli komputer nie jest sparowany, wybierz także usługę parowania i wpisz kod.", Theme.Muted);
        }

        /// <summary>
        /// Disables the form before starting; if RunWorkerAsync throws, the form is re-enabled, the
        /// code zeroed and the exception passed on to StartConnection's catch.
        /// </summary>
        private void Start(Request request, string text) {
            SetBusy(true); SetStatus(text, Theme.Blue);
            try { worker.RunWorkerAsync(request); }
            catch { SetBusy(false); if (request.Code != null) Array.Clear(request.Code, 0, request.Code.Length); throw; }
        }

        /// <summary>
        /// Cancel is disabled too, matching the FormClosing guard.
        /// </summary>
        private void SetBusy(bool value) { busy = value; hostBox.Enabled = !value; pairPortBox.Enabled = !value; connectionPortBox.Enabled = !value; codeBox.Enabled = !value; nameBox.Enabled = !value; servicesBox.Enabled = !value; refreshButton.Enabled = !value; pairButton.Enabled = !value; connectButton.Enabled = !value; cancelButton.Enabled = !value; UseWaitCursor = value; }

        /// <summary>
        /// Runs on a pool thread, so it touches no controls and reports only through e.Result.
        /// </summary>
        private void DoWork(object sender, DoWorkEventArgs e) {
            Request request = (Request)e.Argument; Response response = new Response();
            try {
                if (request.Discover) { response.Services = WirelessAdb.Discover(out response.Message); response.Success = true; }
                else {
                    // Short-circuit: without Pair, WirelessAdb.Pair is never called and ok is
                    // true.
                    bool ok = !request.Pair || WirelessAdb.Pair(request.Host, request.PairPort, request.Code, out response.Message);
                    if (ok) {
                        response.Success = WirelessAdb.Connect(request.Host, request.ConnectionPort, out response.Phone, out response.Message);
                        // The message keeps the pairing success visible and tells the user to
                        // retry with connect only, without a new code.
                        if (!response.Success && request.Pair) response.Message = "Parowanie TLS zakończyło się poprawnie, ale połączenie nie jest gotowe. " + response.Message + " Użyj „Połącz (już sparowany)” z aktualnym portem, bez ponownego kodu.";
                        // The optional name overrides the phone's name only on success.
                        if (response.Success && !string.IsNullOrWhiteSpace(request.Name)) response.Phone.Name = request.Name;
                    }
                }
            } catch { response.Success = false; response.Message = "Operacja ADB nie powiodła się. Sprawdź telefon i sieć. Kod jest wyczyszczony; nie ponawiam automatycznie."; }
            finally { if (request.Code != null) Array.Clear(request.Code, 0, request.Code.Length); }
            // Set even after the catch, so Completed gets a Response with a failure message.
            e.Result = response;
        }

        private void Completed(object sender, RunWorkerCompletedEventArgs e) {
            // Returns early if the form was already disposed.
            if (IsDisposed) return; SetBusy(false); ClearCode();
            if (e.Error != null || e.Cancelled) { SetStatus("Operacja została przerwana. Kod jest wyczyszczony; nie ponawiam automatycznie.", Theme.Warn); return; }
            Response response = e.Result as Response;
            // A Response with Services is a discovery result: the list is replaced and left
            // unselected, and SelectService ignores the null selection; otherwise a successful
            // Phone closes the dialog with OK.
            if (response == null) { SetStatus("Brak wyniku operacji ADB.", Theme.Warn); }
            else if (response.Services != null) { servicesBox.Items.Clear(); foreach (WirelessService service in response.Services) servicesBox.Items.Add(service); servicesBox.SelectedIndex = -1; SetStatus(response.Message, Theme.Muted); }
            else { SetStatus(response.Message, response.Success ? Theme.Accent : Theme.Warn); if (response.Success && response.Phone != null) { Result = response.Phone; DialogResult = DialogResult.OK; Close(); } }
        }
        /// <summary>
        /// Wipes the code and disposes the worker and the empty context menu created for codeBox in
        /// the constructor.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) { ClearCode(); if (worker != null) worker.Dispose(); if (codeBox != null && codeBox.ContextMenuStrip != null) codeBox.ContextMenuStrip.Dispose(); } base.Dispose(disposing); }
    }
}
