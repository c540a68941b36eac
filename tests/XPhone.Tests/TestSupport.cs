using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZdalneTelefony.Tests
{
    /// <summary>Shared helpers: a clean fleet, private members of the program's forms, and answering modal windows.</summary>
    public static class TestSupport
    {
        /// <summary>Empties the fleet and the phones' folders, as on a first start.</summary>
        public static void ResetFleet()
        {
            // Ensure creates the folders first, so listing Phones cannot fail on a first run.
            AppPaths.Ensure();
            string fleet = Path.Combine(AppPaths.Data, "fleet.json");
            if (File.Exists(fleet)) File.Delete(fleet);
            foreach (string dir in Directory.GetDirectories(AppPaths.Phones)) Directory.Delete(dir, true);
        }

        /// <summary>The main window, shown; its 2-second tick stops when it is disposed, so it cannot run into later tests.</summary>
        public static MainForm MainWindow()
        {
            MainForm form = new MainForm();
            form.Show();
            form.Disposed += delegate { Field<Timer>(form, "timer").Stop(); };
            return form;
        }

        public static object Call(object target, string method, params object[] args)
        {
            // A Type as target calls a static method; Invoke then gets null as the instance.
            Type type = target as Type ?? target.GetType();
            // The lookup goes by name only, so the name must be unique in the type; overloads make
            // GetMethod throw.
            MethodInfo m = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // The inner exception is rethrown so assertions and errors inside the method surface
            // as themselves.
            try { return m.Invoke(target is Type ? null : target, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        public static T Field<T>(object target, string name)
        {
            // GetType().GetField finds private fields of the runtime type only, not ones declared
            // in a base class.
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
        }

        /// <summary>Runs <paramref name="answer"/> on each modal window (dialog or message box) that opens while <paramref name="action"/> runs.</summary>
        public static void Answering(Action<Form> answer, Action action)
        {
            var seen = new System.Collections.Generic.HashSet<Form>();
            // Forms already open are never answered.
            foreach (Form f in Application.OpenForms) seen.Add(f);
            // A WinForms timer ticks on the UI thread. It therefore runs while a dialog inside
            // action pumps its modal loop, and during WaitFor's DoEvents.
            var timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                foreach (Form f in Application.OpenForms)
                    if (!seen.Contains(f) && f.Visible && f.Modal) { seen.Add(f); answer(f); break; }
            };
            timer.Start();
            // The finally stops the timer even when action throws, so it answers no window of a
            // later call.
            try { action(); }
            finally { timer.Stop(); timer.Dispose(); }
        }

        /// <summary>All the text a window shows (its labels, boxes and message text; Mono paints a message box's text, in no control).</summary>
        public static string TextOf(Control control)
        {
            // msgbox_text exists only on Mono's message box; on other controls the lookup gives
            // null.
            FieldInfo message = control.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            string text = (message != null ? message.GetValue(control) + "\n" : "") + control.Text + "\n";
            // Children's text follows the parent's, depth first.
            foreach (Control child in control.Controls) text += TextOf(child);
            return text;
        }

        /// <summary>Clicks the first button with this text inside the window.</summary>
        public static bool Click(Control root, string text)
        {
            // The search is depth first in control order, and returns false when no button has the
            // text.
            foreach (Control c in root.Controls)
            {
                if (c is Button && c.Text == text) { ((Button)c).PerformClick(); return true; }
                if (Click(c, text)) return true;
            }
            return false;
        }

        /// <summary>Pumps the window messages until the condition holds or the time runs out.</summary>
        public static bool WaitFor(Func<bool> condition, int ms)
        {
            DateTime stop = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < stop)
            {
                // The condition is checked before pumping, so one that already holds returns at
                // once.
                if (condition()) return true;
                // Tests run on the UI thread; without DoEvents no timer, invoke or paint would run
                // while waiting.
                Application.DoEvents();
                System.Threading.Thread.Sleep(50);
            }
            // One last check at the deadline. With ms at 0 this is the only check.
            return condition();
        }
    }
}
