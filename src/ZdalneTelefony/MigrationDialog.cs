/*
 * A Windows Forms dialog that runs a partial phone migration in two tabs. On the first tab the
 * user picks a physical ADB source phone and checks app IDs and shared folders; MigrationService
 * then captures them into a package on the PC. On the second tab that package can be exported as a
 * ZIP, uploaded over SSH to a VPS, or imported into a stored phone of kind "android". Every long
 * step goes through Work, which locks the registered controls, runs the service call on a
 * background thread with a cancellation token, and hands results back to the UI thread through
 * Post. The package field is the state these steps share: Capture, LoadZip and LoadFolder fill it
 * through SetPackage, and ExportZip, Import and SendToVps read it through PackageDir.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ZdalneTelefony
{
    // Polish wizard for capturing a physical phone to a local PC copy and then
    // explicitly importing that copy into a LOCAL XPhone Android emulator.
    public class MigrationDialog : Form
    {
        /// <summary>
        /// Callbacks that take a stored phone Id. Either may be null; the buttons that need one
        /// then throw, and AddButton shows the message.
        /// </summary>
        private readonly Action<string> startPhone;
        private readonly Action<string> openPhone;
        /// <summary>
        /// A single service instance serves every background call. Because Work refuses to start
        /// while busy, at most one call runs at a time.
        /// </summary>
        private readonly MigrationService service = new MigrationService();
        private ComboBox source;
        private ComboBox target;
        private CheckedListBox apps;
        private CheckedListBox folders;
        private TextBox log;
        private TextBox copyPath;
        private Label state;
        private ProgressBar progress;
        private Button cancel;
        /// <summary>
        /// Filled by Combo, Checked and AddButton, and disabled as a group by Work. The cancel and
        /// close buttons are never added, so they stay usable during an operation.
        /// </summary>
        private List<Control> lockControls = new List<Control>();
        /// <summary>
        /// Non-null only between the start of Work and its posted cleanup. The cancel button and
        /// FormClosing test it before calling Cancel.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// The package most recently captured, loaded or verified. It stays null until SetPackage
        /// first runs.
        /// </summary>
        private MigrationPackage package;
        /// <summary>
        /// Set on the UI thread in Work and cleared only inside the cleanup posted from the
        /// worker's finally block.
        /// </summary>
        private bool busy;
        /// <summary>
        /// The serial the app list was loaded for. Changing the source clears it, and Capture
        /// compares it with the current source before copying apps.
        /// </summary>
        private string loadedAppsSerial;

        public MigrationDialog(Action<string> startPhone, Action<string> openPhone)
        {
            this.startPhone = startPhone;
            this.openPhone = openPhone;
            Text = "XPhone · Częściowa migracja telefonu";
            ClientSize = new Size(1040, 820); MinimumSize = new Size(900, 740);
            BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.Ui(9.5f);
            StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false; Icon = Theme.MakeIcon();

            // Seven rows: title, warning, tabs, status, progress bar, log and bottom buttons. The
            // two percent rows split the leftover height 58/42 between the tabs and the log.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount=1, RowCount=7 };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,38)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,96)); root.RowStyles.Add(new RowStyle(SizeType.Percent,58)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,36)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,26)); root.RowStyles.Add(new RowStyle(SizeType.Percent,42)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,34));
            Controls.Add(root);
            var title = new Label{Text="Kopia na PC → niezależny Android", Font=Theme.Ui(19,true), Dock=DockStyle.Fill}; root.Controls.Add(title,0,0);
            var warning = new Label{Text=MigrationService.ScopeWarning+"\nPliki celu trafią do NOWEGO /sdcard/XPhone-Migration/id. Instalacja może zaktualizować aplikacje celu. ZIP można wysłać na VPS przez SSH (bez wdrożenia ani instalacji w kontenerze).", ForeColor=Theme.Warn, Dock=DockStyle.Fill}; root.Controls.Add(warning,0,1);
            var tabs = new TabControl{Dock=DockStyle.Fill}; root.Controls.Add(tabs,0,2);
            var capturePage=Page("1. Źródło i zakres"); var transferPage=Page("2. Kopia PC / ZIP / cel"); tabs.TabPages.Add(capturePage); tabs.TabPages.Add(transferPage);

            var captureGrid=Grid(capturePage,5); captureGrid.RowStyles.Add(new RowStyle(SizeType.Absolute,30)); captureGrid.RowStyles.Add(new RowStyle(SizeType.Absolute,40)); captureGrid.RowStyles.Add(new RowStyle(SizeType.Absolute,26)); captureGrid.RowStyles.Add(new RowStyle(SizeType.Percent,100)); captureGrid.RowStyles.Add(new RowStyle(SizeType.Absolute,42));
            // App IDs belong to one device, so switching the source empties the list and forgets
            // its serial. Capture then rejects checked apps until they are reloaded.
            source=Combo(); captureGrid.Controls.Add(source,0,0); source.SelectedIndexChanged += delegate { apps.Items.Clear(); loadedAppsSerial=null; };
            var sourceActions=Flow(); captureGrid.Controls.Add(sourceActions,0,1); AddButton(sourceActions,"Odkryj / odśwież ADB",delegate{Discover();}); AddButton(sourceActions,"Wczytaj aplikacje (-3)",delegate{LoadApps();}); AddButton(sourceActions,"Otwórz źródło",delegate{OpenSource();});
            captureGrid.Controls.Add(new Label{Text="Zaznacz ID aplikacji i foldery (domyślnie NIC). Ładowanie listy nie wykonuje kopii.",Dock=DockStyle.Fill,ForeColor=Theme.Muted},0,2);
            var split=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1}; split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,64)); split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,36)); captureGrid.Controls.Add(split,0,3);
            // Folder roots come from MigrationService.SharedRoots and all start unchecked, so
            // nothing is selected by default.
            apps=Checked(); folders=Checked(); foreach(string r in MigrationService.SharedRoots) folders.Items.Add(r,false); split.Controls.Add(apps,0,0); split.Controls.Add(folders,1,0);
            var captureActions=Flow(); captureGrid.Controls.Add(captureActions,0,4); AddButton(captureActions,"Utwórz kopię na PC",delegate{Capture();});

            var transferGrid=Grid(transferPage,6);
            transferGrid.RowStyles.Add(new RowStyle(SizeType.Absolute,32)); transferGrid.RowStyles.Add(new RowStyle(SizeType.Absolute,40)); transferGrid.RowStyles.Add(new RowStyle(SizeType.Absolute,32)); transferGrid.RowStyles.Add(new RowStyle(SizeType.Absolute,40)); transferGrid.RowStyles.Add(new RowStyle(SizeType.Percent,100)); transferGrid.RowStyles.Add(new RowStyle(SizeType.Absolute,44));
            copyPath=new TextBox{ReadOnly=true,Dock=DockStyle.Fill,Text="Brak kopii. Najpierw utwórz kopię albo wczytaj ZIP/folder."}; Theme.StyleInput(copyPath); transferGrid.Controls.Add(copyPath,0,0);
            var copyActions=Flow(); transferGrid.Controls.Add(copyActions,0,1); AddButton(copyActions,"Wczytaj ZIP",delegate{LoadZip();}); AddButton(copyActions,"Wczytaj folder kopii",delegate{LoadFolder();}); AddButton(copyActions,"Eksportuj ZIP",delegate{ExportZip();}); AddButton(copyActions,"Wyślij na VPS",delegate{SendToVps();});
            target=Combo(); transferGrid.Controls.Add(target,0,2);
            var targetActions=Flow(); transferGrid.Controls.Add(targetActions,0,3); AddButton(targetActions,"Odśwież cele",delegate{ReloadTargets(null);}); AddButton(targetActions,"Nowy niezależny Android",delegate{CreateTarget();}); AddButton(targetActions,"Uruchom cel",delegate{StartTarget();}); AddButton(targetActions,"Otwórz cel",delegate{OpenTarget();});
            var help=new Label{Dock=DockStyle.Fill,ForeColor=Theme.Muted,Text="Import jest możliwy tylko do gotowego lokalnego AVD XPhone zgodnego z zapisanym serialem emulator-*. Telefon USB/ADB, obraz QEMU i link VPS nigdy nie są celem.\n\nAPK są instalowane jako zestaw baza + splity, bez wymuszania downgrade. Niektóre aplikacje wymagają ponownego pobrania ze sklepu lub zalogowania; dane prywatne i klucze nie przechodzą.\n\nEksport ZIP pozostaje na PC. Przycisk Wyślij na VPS przenosi ZIP przez SSH na serwer (sam plik — nie instaluje aplikacji w kontenerze ani nie wdraża VPS). Można też przenieść go ręcznie na kompatybilny Windows VPS z tą samą aplikacją lub własne kompatybilne środowisko. SHA256 sprawdza spójność, nie pochodzenie — wczytuj tylko zaufane kopie."};
            transferGrid.Controls.Add(help,0,4);
            var importActions=Flow(); transferGrid.Controls.Add(importActions,0,5); AddButton(importActions,"Importuj do wybranego Androida",delegate{Import();});

            state=new Label{Dock=DockStyle.Fill,Text="Gotowe. Żadne polecenie nie zostało wykonane na telefonie."}; root.Controls.Add(state,0,3);
            progress=new ProgressBar{Dock=DockStyle.Fill,Style=ProgressBarStyle.Blocks}; root.Controls.Add(progress,0,4);
            log=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,WordWrap=false,Dock=DockStyle.Fill}; Theme.StyleInput(log); root.Controls.Add(log,0,5);
            var bottom=Flow(); root.Controls.Add(bottom,0,6);
            // Cancel only signals the token; the running service call must notice it and throw.
            // Disabling the button avoids repeated signals, and Work's cleanup leaves it disabled.
            cancel=new Button{Text="Anuluj operację",AutoSize=true,Enabled=false}; cancel.Click += delegate{ if(cancellation!=null){cancellation.Cancel(); state.Text="Anulowanie… zachowam ukończone pliki i raport."; cancel.Enabled=false;}}; bottom.Controls.Add(cancel);
            var close=new Button{Text="Zamknij",AutoSize=true}; close.Click += delegate{ Close(); }; bottom.Controls.Add(close);
            // Both lists are filled in the constructor, so the source and target combos already
            // have items and a selection when the form first shows.
            AddSavedSources(); ReloadTargets(null); Load += delegate { Theme.UseDarkTitle(this); };
            // While busy, closing is always refused. Answering Yes only signals cancellation, so
            // the user must close the form again once Work's cleanup clears busy.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if(busy){ e.Cancel=true; if(MessageBox.Show(this,"Operacja jest w toku. Anulować? Ukończone pliki zostaną zachowane; zmiany wykonane wcześniej w emulatorze nie są cofane. Formularz zamknij po zakończeniu anulowania.","Migracja",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)==DialogResult.Yes && cancellation!=null) cancellation.Cancel(); } };
        }

        private TabPage Page(string text){return new TabPage(text){BackColor=Theme.Card,ForeColor=Theme.Text,Padding=new Padding(10)};}
        private TableLayoutPanel Grid(Control parent,int rows){var g=new TableLayoutPanel{ColumnCount=1,RowCount=rows,Dock=DockStyle.Fill};parent.Controls.Add(g);return g;}
        private FlowLayoutPanel Flow(){return new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,AutoScroll=true};}
        /// <summary>
        /// Registering the combo in lockControls stops the source or target from changing while a
        /// background operation uses a value captured from it.
        /// </summary>
        private ComboBox Combo(){var c=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Dock=DockStyle.Fill};Theme.StyleInput(c);lockControls.Add(c);return c;}
        private CheckedListBox Checked(){var l=new CheckedListBox{Dock=DockStyle.Fill,CheckOnClick=true,IntegralHeight=false,BackColor=Theme.Bg,ForeColor=Theme.Text,BorderStyle=BorderStyle.FixedSingle};lockControls.Add(l);return l;}
        /// <summary>
        /// Click handlers run inside a try, so validation exceptions from Source, Target,
        /// PackageDir and similar checks become an Error dialog instead of escaping the event. Each
        /// button is also registered for locking.
        /// </summary>
        private void AddButton(Control parent,string text,Action click){var b=new Button{Text=text,AutoSize=true,Height=30,Padding=new Padding(5,2,5,2)};b.Click += delegate { try{click();}catch(Exception ex){Error(ex.Message);} };parent.Controls.Add(b);lockControls.Add(b);}
        /// <summary>
        /// Queues the action on the UI thread without waiting. If the form is disposed or has no
        /// handle yet, the action is dropped. The InvalidOperationException from BeginInvoke is
        /// swallowed for the same dropped case.
        /// </summary>
        private void Post(Action action){ if(!IsDisposed && IsHandleCreated){ try{BeginInvoke(action);}catch(InvalidOperationException){} } }
        /// <summary>
        /// Safe to call from the worker thread because it goes through Post. Once the log passes
        /// 500000 characters, only the last 250000 are kept; for example, 500001 characters shrink
        /// to 250000 before the new timestamped line is added.
        /// </summary>
        private void Append(string text){Post(delegate{ if(log.TextLength>500000) log.Text=log.Text.Substring(log.TextLength-250000); log.AppendText(DateTime.Now.ToString("HH:mm:ss")+"  "+text+Environment.NewLine); });}
        /// <summary>
        /// Touches controls directly, so it must run on the UI thread; its callers are button
        /// handlers.
        /// </summary>
        private void Error(string text)
        {
            state.Text="Błąd: "+text;
            MessageBox.Show(this,text,"Migracja — błąd",MessageBoxButtons.OK,MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Called on the UI thread. A second request while busy is ignored silently, without a
        /// message. The action receives the token and is expected to throw
        /// OperationCanceledException when cancelled.
        /// </summary>
        private void Work(string label,Action<CancellationToken> action)
        {
            if(busy) return; busy=true; cancellation=new CancellationTokenSource(); CancellationToken token=cancellation.Token;
            foreach(Control c in lockControls) c.Enabled=false; cancel.Enabled=true; state.Text=label; progress.Style=ProgressBarStyle.Marquee;
            var t=new System.Threading.Thread(delegate()
            {
                // final holds the status text for a failure or cancellation; it stays null on
                // success.
                Action final=null;
                // The catches also Append to the log. Those posts, and any Post inside the action
                // such as SetPackage, are queued before the cleanup post, so they run first on the
                // UI thread.
                try{action(token);}
                catch(OperationCanceledException){ final=delegate{state.Text="Anulowano. Poprzednia kopia PC pozostaje; sprawdź raport operacji.";}; Append("Anulowano. Poprzednia kopia PC pozostaje; sprawdź raport operacji."); }
                catch(Exception ex){ string text=ex.Message; final=delegate{state.Text="Błąd: "+text;}; Append("Błąd: "+text); }
                finally { string done="Operacja zakończona. Sprawdź status kopii i raport (skopiowano / pominięto / błędy)."; Post(delegate{ busy=false; cancellation.Dispose(); cancellation=null; foreach(Control c in lockControls) c.Enabled=true; cancel.Enabled=false; progress.Style=ProgressBarStyle.Blocks; state.Text=final==null?done:null; if(final!=null) final(); }); }
            }); t.IsBackground=true; t.Start();
        }

        private void AddSavedSources()
        {
            source.Items.Clear();
            // Only saved phones of kind "adb" with a non-empty endpoint qualify, and endpoints
            // starting with "emulator-" are skipped, so an emulator is never offered as a source.
            foreach(Phone p in Store.Load().Phones){ string serial=Adb.Endpoint(p); if(p.Kind!="adb"||String.IsNullOrEmpty(serial)||serial.StartsWith("emulator-",StringComparison.OrdinalIgnoreCase)) continue; source.Items.Add(new SourceChoice{Saved=p,Serial=serial,Label=p.Name,State="saved"}); }
            // Setting SelectedIndex raises SelectedIndexChanged, which clears the app list and
            // loadedAppsSerial.
            if(source.Items.Count>0) source.SelectedIndex=0;
        }
        private void ReloadTargets(string selectId)
        {
            // When no Id is given, the previous target's Id is reselected after the rebuild. For
            // example, after "Odśwież cele" the same emulator stays selected if it still exists.
            TargetChoice old=target.SelectedItem as TargetChoice; if(selectId==null && old!=null) selectId=old.Phone.Id; target.Items.Clear();
            foreach(Phone p in Store.Load().Phones)
                { if(p.Kind!="android") continue; int pos=target.Items.Add(new TargetChoice{Phone=p}); if(p.Id==selectId) target.SelectedIndex=pos; }
            // Falls back to the first target when the remembered Id is gone or was never set.
            if(target.SelectedIndex<0 && target.Items.Count>0) target.SelectedIndex=0;
        }
        /// <summary>
        /// The exception text reaches the user through AddButton's Error handler.
        /// </summary>
        private SourceChoice Source(){SourceChoice c=source.SelectedItem as SourceChoice; if(c==null) throw new InvalidOperationException("Wybierz fizyczny telefon ADB."); return c;}
        private TargetChoice Target(){TargetChoice c=target.SelectedItem as TargetChoice; if(c==null) throw new InvalidOperationException("Utwórz lub wybierz lokalnego Androida."); return c;}
        /// <summary>
        /// In the posted step, the selected serial is read before AddSavedSources rebuilds the
        /// saved entries, which also clears the loaded app list. Each discovered device either
        /// updates the State of an entry with the same serial or is appended, labelled with its
        /// model. The old selection is then restored by serial, and Refresh redraws the changed
        /// ToString text.
        /// </summary>
        private void Discover(){Work("Odczytuję listę urządzeń ADB (bez kopiowania)…",delegate(CancellationToken token){var found=service.DiscoverPhysical(token);Post(delegate{string serial=source.SelectedItem==null?null:((SourceChoice)source.SelectedItem).Serial;AddSavedSources();foreach(AdbDevice d in found){SourceChoice match=null;foreach(SourceChoice c in source.Items) if(c.Serial==d.Serial) match=c;if(match!=null){match.State=d.State;continue;}source.Items.Add(new SourceChoice{Serial=d.Serial,Label=String.IsNullOrEmpty(d.Model)?"Odkryty telefon":d.Model,State=d.State});}for(int i=0;i<source.Items.Count;i++) if(((SourceChoice)source.Items[i]).Serial==serial) source.SelectedIndex=i;if(source.SelectedIndex<0 && source.Items.Count>0) source.SelectedIndex=0;source.Refresh();});Append("Odkryto fizycznych urządzeń ADB: "+found.Count+". Urządzenia unauthorized wymagają decyzji użytkownika na telefonie.");});}
        /// <summary>
        /// The source is resolved on the UI thread before Work starts. The list and
        /// loadedAppsSerial are replaced together in one posted step, so they always describe the
        /// same device.
        /// </summary>
        private void LoadApps(){var choice=Source();Work("Odczytuję ID aplikacji użytkownika…",delegate(CancellationToken token){var found=service.ListApps(choice.Serial,token);Post(delegate{apps.Items.Clear(); foreach(string a in found) apps.Items.Add(a,false); loadedAppsSerial=choice.Serial;});Append("Wczytano "+found.Count+" ID aplikacji (-3), niczego nie skopiowano.");});}
        private void OpenSource()
        {
            SourceChoice choice=Source(); if(openPhone==null) throw new InvalidOperationException("Otwieranie telefonu jest niedostępne.");
            // A discovered device has no saved Phone. After confirmation it is stored as kind
            // "adb" and attached to the choice, so the next click opens it without asking again.
            if(choice.Saved==null){
                var ok=MessageBox.Show(this,"Zapisać odkryty telefon w XPhone i otworzyć jego widok? To nie wykonuje migracji ani nie autoryzuje USB.","Otwórz źródło",MessageBoxButtons.YesNo,MessageBoxIcon.Question); if(ok!=DialogResult.Yes) return;
                var p=new Phone{Id=Store.NewId(),Name=choice.Label,Kind="adb",Serial=choice.Serial,CreatedAt=DateTime.Now.ToString("yyyy-MM-dd HH:mm")}; Store.AddPhone(p); choice.Saved=p;
            }
            openPhone(choice.Saved.Id);
        }
        private void Capture()
        {
            // The serial is copied to a string so the background capture does not read the combo
            // from another thread.
            string serial=Source().Serial; var chosenApps=new List<string>(); var chosenFolders=new List<string>();
            foreach(object o in apps.CheckedItems) chosenApps.Add((string)o); foreach(object o in folders.CheckedItems) chosenFolders.Add((string)o);
            // Checked apps must come from a list loaded for this exact serial. Folder-only
            // captures skip this check.
            if(chosenApps.Count>0 && loadedAppsSerial!=serial) throw new InvalidOperationException("Ponownie wczytaj listę aplikacji wybranego źródła.");
            if(chosenApps.Count+chosenFolders.Count==0) throw new InvalidOperationException("Zaznacz przynajmniej jedną aplikację lub folder. Domyślnie nie kopiuję żadnych danych.");
            // The confirmation shows the counts, the folder names and the migrations directory
            // under AppPaths.Data. Answering No returns before any work starts.
            var ok=MessageBox.Show(this,MigrationService.ScopeWarning+"\n\nŹródło: "+serial+"\nAplikacje: "+chosenApps.Count+"\nFoldery: "+String.Join(", ",chosenFolders.ToArray())+"\nKopia: "+Path.Combine(AppPaths.Data,"migrations")+"\n\nUtworzyć tę częściową kopię? Źródło pozostanie niezmienione.","Potwierdź zakres kopii",MessageBoxButtons.YesNo,MessageBoxIcon.Warning); if(ok!=DialogResult.Yes) return;
            Work("Szacuję rozmiar i tworzę częściową kopię…",delegate(CancellationToken token){var made=service.Capture(serial,chosenApps,chosenFolders,token,delegate(string m){Append(m);});Post(delegate{SetPackage(made);});});
        }
        private void SetPackage(MigrationPackage value)
        {
            package=value; copyPath.Text=value.Directory+" · "+MigrationService.PolishStatus(value.Manifest.Status)+" · "+value.Manifest.Files.Count+" zweryfikowanych plików"; Append("Wybrana kopia: "+copyPath.Text);
            // Only notes of kind error, skipped or cancelled are echoed to the log; other report
            // entries are left out.
            foreach(MigrationNote n in value.Manifest.Report) if(n.Kind=="BŁĄD" || n.Kind=="POMINIĘTO" || n.Kind=="ANULOWANO") Append(n.Kind+" · "+n.Item+" · "+n.Message);
        }
        /// <summary>
        /// The guard every package-dependent action uses; its message tells the user to capture or
        /// load a copy first.
        /// </summary>
        private string PackageDir(){if(package==null) throw new InvalidOperationException("Najpierw utwórz lub wczytaj kopię PC."); return package.Directory;}
        private void LoadZip()
        {
            using(var open=new OpenFileDialog{Title="Wczytaj zaufaną kopię migracji XPhone",Filter="Kopia migracji ZIP|*.zip"})
            {
                // The file name is copied out so the background closure does not reference the
                // dialog, which is disposed once Work returns.
                if(open.ShowDialog(this)!=DialogResult.OK) return; string path=open.FileName;
                Work("Sprawdzam bezpieczeństwo ZIP i SHA256…",delegate(CancellationToken token){var p=service.LoadZip(path,token,delegate(string m){Append(m);});Post(delegate{SetPackage(p);});});
            }
        }
        private void LoadFolder()
        {
            using(var folder=new FolderBrowserDialog{Description="Wybierz folder kopii zawierający manifest.json. Wczytuj tylko zaufane kopie.",ShowNewFolderButton=false})
            {
                if(folder.ShowDialog(this)!=DialogResult.OK) return; string path=folder.SelectedPath;
                // Verify both checks the folder and builds the package, so a folder that fails
                // verification never becomes the current package.
                Work("Weryfikuję lokalną kopię i SHA256…",delegate(CancellationToken token){var p=service.Verify(path,token,delegate(string m){Append(m);});Post(delegate{SetPackage(p);});});
            }
        }
        private void ExportZip()
        {
            string dir=PackageDir();
            // The directory is captured before the dialog opens; the suggested file name is built
            // from the manifest Id.
            using(var save=new SaveFileDialog{Title="Eksportuj częściową kopię (bez wysyłania do sieci)",Filter="Kopia migracji ZIP|*.zip",FileName="XPhone-Migracja-"+package.Manifest.Id+".zip",OverwritePrompt=true})
            {
                if(save.ShowDialog(this)!=DialogResult.OK) return; string path=save.FileName;
                // Even after the overwrite prompt is accepted, an existing file is refused, so an
                // export never writes over an archive.
                if(File.Exists(path)) throw new InvalidOperationException("Dla bezpieczeństwa wybierz nową nazwę ZIP — istniejące archiwa nie są nadpisywane.");
                Work("Weryfikuję i eksportuję ZIP…",delegate(CancellationToken token){service.ExportZip(dir,path,token,delegate(string m){Append(m);});});
            }
        }
        private void CreateTarget(){
            if(startPhone==null) throw new InvalidOperationException("Uruchamianie Androida jest niedostępne.");
            using(var dialog=new CreatePhoneDialog()){
                if(dialog.ShowDialog(this)!=DialogResult.OK) return;
                // Only a plain, non-advanced result of kind "android" is accepted here.
                if(dialog.Advanced || dialog.Result==null || dialog.Result.Kind!="android") throw new InvalidOperationException("Tutaj można utworzyć wyłącznie niezależnego, zarządzanego Androida — nie fizyczny telefon ani obraz.");
                // The new phone is stored, selected and started. Importing stays a separate step
                // the user must click.
                Store.AddPhone(dialog.Result); ReloadTargets(dialog.Result.Id); startPhone(dialog.Result.Id); Append("Utworzono niezależnego Androida: "+dialog.Result.Name+". Poczekaj na gotowość, odśwież cele i osobno kliknij Importuj. Nic nie zostało zaimportowane automatycznie.");
            }
        }
        /// <summary>
        /// Starting is requested, but readiness is not awaited; TargetChoice shows the state after
        /// a refresh.
        /// </summary>
        private void StartTarget(){TargetChoice choice=Target();if(startPhone==null) throw new InvalidOperationException("Uruchamianie jest niedostępne.");startPhone(choice.Phone.Id);Append("Zlecono uruchomienie celu; odśwież listę po zakończeniu startu. Import wymaga osobnego kliknięcia.");}
        private void OpenTarget(){TargetChoice choice=Target(); if(openPhone==null) throw new InvalidOperationException("Otwieranie jest niedostępne."); openPhone(choice.Phone.Id);}
        private void Import()
        {
            // The phone Id is copied to a string for the background call; the confirmation
            // includes the package status in Polish.
            string dir=PackageDir(); TargetChoice choice=Target(); var ok=MessageBox.Show(this,"Zaimportować częściową kopię do lokalnego Androida „"+choice.Phone.Name+"”?\n\nStatus źródłowej kopii: "+MigrationService.PolishStatus(package.Manifest.Status)+".\nAPK mogą zaktualizować istniejące aplikacje celu (bez wymuszania downgrade). Prywatne dane aplikacji nie zostaną odtworzone. Pliki wspólne trafią do NOWEGO folderu /sdcard/XPhone-Migration/id, bez nadpisywania oryginalnych folderów. Nie ma gwarancji zgodności wszystkich aplikacji.\n\nKopia PC pozostaje. Anulowanie nie cofa ukończonych zmian w emulatorze. Przed jakimkolwiek zapisem sprawdzę wszystkie SHA256 i rzeczywisty cel.","Potwierdź częściowy import",MessageBoxButtons.YesNo,MessageBoxIcon.Warning); if(ok!=DialogResult.Yes) return; string id=choice.Phone.Id;
            Work("Weryfikuję kopię i lokalny emulator przed importem…",delegate(CancellationToken token){service.Import(dir,id,token,delegate(string m){Append(m);});});
        }
        private VpsConnection PickVps(List<VpsConnection> connections)
        {
            Form f=new Form();
            f.Text="Wybierz VPS";
            f.ClientSize=new Size(460,200);
            f.StartPosition=FormStartPosition.CenterParent;
            f.BackColor=Theme.Bg;f.ForeColor=Theme.Text;f.Font=Theme.Ui(10);
            f.FormBorderStyle=FormBorderStyle.FixedDialog;
            f.MaximizeBox=false;f.MinimizeBox=false;
            f.ShowInTaskbar=false;
            f.Icon=Theme.MakeIcon();
            Label l=new Label();l.Text="Połączenie VPS (host, użytkownik, port, klucz)";l.ForeColor=Theme.Muted;l.Font=Theme.Ui(8.5f);l.SetBounds(24,20,412,18);
            ComboBox cb=new ComboBox();cb.DropDownStyle=ComboBoxStyle.DropDownList;cb.SetBounds(24,42,412,28);Theme.StyleInput(cb);
            foreach(VpsConnection c in connections) cb.Items.Add(c);cb.SelectedIndex=0;
            // Only the Send button sets result. Cancel, the title-bar close button or an empty
            // selection all return null.
            VpsConnection result=null;
            FlatButton cancel=new FlatButton();cancel.Text="Anuluj";cancel.SetBounds(160,140,120,36);cancel.Click+=delegate{f.DialogResult=DialogResult.Cancel;f.Close();};
            FlatButton send=new FlatButton();send.Text="Wyślij";send.Primary=true;send.SetBounds(292,140,144,36);send.Click+=delegate{result=cb.SelectedItem as VpsConnection;f.DialogResult=result!=null?DialogResult.OK:DialogResult.Cancel;f.Close();};
            f.Controls.Add(l);f.Controls.Add(cb);f.Controls.Add(cancel);f.Controls.Add(send);
            f.Load+=delegate{Theme.UseDarkTitle(f);};
            // Disposes both the form and the icon it created once the modal dialog returns.
            using(f) using(f.Icon) f.ShowDialog(this);
            return result;
        }
        private void SendToVps()
        {
            string dir=PackageDir();
            var connections=Store.GetVps();
            if(connections.Count==0) throw new InvalidOperationException("Najpierw dodaj połączenie VPS w menu „Zarządzaj VPS (SSH)”.");
            VpsConnection choice=PickVps(connections); if(choice==null) return;
            // A blank RemoteDir uploads to "xphone-migrations" relative to the remote login
            // directory. Otherwise trailing slashes are trimmed before the subfolder is appended,
            // so "/srv/data/" becomes "/srv/data/xphone-migrations".
            string remoteDir=String.IsNullOrWhiteSpace(choice.RemoteDir) ? "xphone-migrations" : choice.RemoteDir.TrimEnd('/')+"/xphone-migrations";
            string fileName="XPhone-Migracja-"+package.Manifest.Id+".zip";
            string remotePath=remoteDir+"/"+fileName;
            var ok=MessageBox.Show(this,"Wysłać kopię ZIP na VPS?\n\nSerwer: "+choice.User+"@"+choice.Host+"\nZdalna ścieżka: "+remotePath+"\n\nTo tylko przenosi ZIP przez SSH na serwer. Nie instaluje aplikacji w kontenerze ani nie wdraża VPS. ZIP NIE JEST SZYFROWANY — używaj zaufanego serwera i klucza SSH.","Wyślij na VPS",MessageBoxButtons.YesNo,MessageBoxIcon.Warning); if(ok!=DialogResult.Yes) return;
            Work("Eksportuję ZIP i wysyłam na VPS…",delegate(CancellationToken token){
                // A temporary ZIP in the migrations folder, named after the manifest Id. Any
                // leftover is deleted before export and again in the finally block.
                string tmp=Path.Combine(AppPaths.Data,"migrations","upload-"+package.Manifest.Id+".zip");
                try{
                    token.ThrowIfCancellationRequested();
                    Directory.CreateDirectory(Path.GetDirectoryName(tmp));
                    if(File.Exists(tmp)) File.Delete(tmp);
                    service.ExportZip(dir,tmp,token,delegate(string m){Append(m);});
                    // This local hash is what the server-side hash is compared against after the
                    // upload.
                    string local=Sha256Hex(tmp);
                    Append("ZIP gotowy: "+new FileInfo(tmp).Length+" B · SHA256 "+local);
                    token.ThrowIfCancellationRequested();
                    Append("Wysyłam na "+choice.User+"@"+choice.Host+" → "+remotePath+" …");
                    SshResult r=SshClient.UploadFile(choice,tmp,remotePath,900000);
                    // A non-zero exit code aborts with the trimmed stderr; a null stderr is
                    // treated as empty.
                    if(r.Code!=0) throw new InvalidOperationException("Wysłanie nie powiodło się (kod "+r.Code+"): "+(r.Stderr??"").Trim());
                    Append("Załadowano. Weryfikuję SHA-256 na serwerze…");
                    string vmsg;
                    string remote=SshClient.RemoteSha256(choice,remotePath,out vmsg);
                    // A null from RemoteSha256 means no hash was obtained. The check then falls
                    // back to comparing file sizes.
                    if(remote!=null){
                        // Hex strings are compared case-insensitively, because the local hash is
                        // lowercase.
                        if(!remote.Equals(local,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("SHA-256 na serwerze ("+remote+") nie zgadza się z lokalnym ("+local+"). Plik może być uszkodzony — usuń go na serwerze i spróbuj ponownie.");
                        Append("SHA-256 zgodny. ZIP wysłany i zweryfikowany: "+remotePath);
                    } else {
                        long size=SshClient.RemoteFileSize(choice,remotePath,out vmsg);
                        // A size match is reported as a weaker confirmation. A size mismatch only
                        // writes a warning to the log and does not fail the operation.
                        if(size==new FileInfo(tmp).Length) Append("Brak sha256sum na serwerze ("+vmsg+"); rozmiar zgodny ("+size+" B). ZIP wysłany: "+remotePath);
                        else Append("UWAGA: nie udało się zweryfikować pliku na serwerze ("+vmsg+"). Sprawdź "+remotePath+" ręcznie.");
                    }
                } finally {
                    // Delete errors are ignored so they cannot replace the real outcome of the
                    // upload.
                    try{if(File.Exists(tmp))File.Delete(tmp);}catch{}
                }
            });
        }
        private static string Sha256Hex(string path)
        {
            using(var fs=File.OpenRead(path))
            using(var sha=System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash=sha.ComputeHash(fs);
                var sb=new System.Text.StringBuilder(hash.Length*2);
                // "x2" gives two lowercase hex digits per byte, so the 32-byte SHA-256 becomes 64
                // characters.
                foreach(byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Saved is null for devices known only from discovery until OpenSource stores them. State
        /// holds the ADB state string, or "saved" for entries loaded from the store.
        /// </summary>
        private sealed class SourceChoice
        {
            public Phone Saved;
            public string Serial;
            public string Label;
            public string State;
            public override string ToString()
            {
                // This is the combo text; only the "unauthorized" and "offline" states add a
                // suffix.
                return Label+" · "+Serial+(State=="unauthorized" ? " · USB nieautoryzowane" : State=="offline" ? " · offline" : "");
            }
        }

        /// <summary>
        /// Wraps a stored phone of kind "android" for the target combo.
        /// </summary>
        private sealed class TargetChoice
        {
            public Phone Phone;
            public override string ToString()
            {
                // The state is queried from AndroidEngine each time the text is requested, so it
                // can change between draws without rebuilding the list.
                return Phone.Name+" · lokalny Android · "+(AndroidEngine.IsReady(Phone.Id) ? "gotowy" : AndroidEngine.IsStarting(Phone.Id) ? "uruchamianie" : "zatrzymany/niegotowy");
            }
        }
    }
}
