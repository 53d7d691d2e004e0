extern alias app;
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace CyleRen.Tests
{
    /// <summary>
    /// The app's window as Program creates it, on the tests' UI thread, driven as a person would:
    /// the page's actions on the WebView2 stand-in's panel, the window's and dialogs' buttons.
    /// </summary>
    sealed class AppWindow : IDisposable
    {
        internal readonly Form Form;
        volatile bool closed;

        /// <summary>
        /// One UI thread serves every window: Mono's WindowsFormsSynchronizationContext keeps posting
        /// to the first thread that ran a message loop.
        /// </summary>
        static readonly Control Ui = StartUi();

        static Control StartUi()
        {
            Control marshal = null;
            Exception failed = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                try { marshal = new Control(); IntPtr handle = marshal.Handle; } catch (Exception e) { failed = e; }
                ready.Set();
                if (failed == null) Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.Wait();
            if (failed != null) throw new InvalidOperationException("No window can open on DISPLAY " + Environment.GetEnvironmentVariable("DISPLAY") + ".", failed);
            return marshal;
        }

        internal AppWindow()
        {
            Form = (Form)Call(Ui, (Func<Form>)(() =>
            {
                var window = new app::CyleRen.MainWindow(app::CyleRen.OriginPreference.Load());
                window.FormClosed += delegate { closed = true; };
                window.Show();
                return window;
            }));
            try { Support.Until(() => Source != null, "the start address"); }
            catch (TimeoutException) { throw new TimeoutException("No start address; the status bar says: " + Status); }
        }

        /// <summary>Runs on the UI thread and waits for the result, two minutes at most.</summary>
        static object Call(Control thread, Delegate action)
        {
            IAsyncResult call = thread.BeginInvoke(action);
            if (!call.AsyncWaitHandle.WaitOne(TimeSpan.FromMinutes(2))) throw new TimeoutException("The window's thread has been busy for 2 minutes.");
            return thread.EndInvoke(call);
        }

        internal T On<T>(Func<T> read) { return (T)Call(Form, read); }
        /// <summary>Posts an action that may open a modal dialog, which the test then answers.</summary>
        internal void Post(Action action) { Form.BeginInvoke(action); }
        internal bool Closed { get { return closed; } }

        static T Find<T>(Control root, Func<T, bool> match) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                if (child is T && match((T)child)) return (T)child;
                T found = Find(child, match);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>The control with this text or name in the window or one of its dialogs.</summary>
        internal T Control<T>(string text) where T : Control
        {
            return Application.OpenForms.Cast<Form>().ToArray().Select(f => Find<T>(f, c => c.Text == text || c.Name == text)).FirstOrDefault(c => c != null);
        }

        internal bool Shows(string text) { return On(() => Control<Control>(text) != null); }
        WebView2 View { get { return Find<WebView2>(Form, c => true); } }
        internal string Source { get { return On(() => View.Source == null ? null : View.Source.AbsoluteUri); } }
        /// <summary>The status bar: the "Адрес приложения" link, then the status.</summary>
        StatusStrip Strip { get { return Form.Controls.OfType<StatusStrip>().Single(); } }
        internal string Status { get { return On(() => Strip.Items[1].Text); } }
        internal string Page(string name) { return On(() => Control<Control>(name).Text); }
        internal bool ErrorShown { get { return On(() => Control<Button>("Повторить подключение").Parent.Visible); } }

        /// <summary>Types an address into the panel's address box, as the page's user or its script.</summary>
        internal void Type(string address, bool byScript = false)
        {
            On(() => { Control<CheckBox>("Действие скрипта, а не пользователя").Checked = byScript; return Control<TextBox>("address").Text = address; });
        }

        /// <summary>Enter in the address box follows a link to the typed address.</summary>
        internal void Follow(string address, bool byScript = false)
        {
            Type(address, byScript);
            MethodInfo keyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic);
            Post(() => keyDown.Invoke(Control<TextBox>("address"), new object[] { new KeyEventArgs(Keys.Enter) }));
        }

        internal void Press(string button) { Post(() => Control<Button>(button).PerformClick()); }

        /// <summary>The status bar's "Адрес приложения" link.</summary>
        internal void ChooseOrigin() { Post(() => Strip.Items[0].PerformClick()); }

        internal void Download(string blob, string file)
        {
            Type(blob);
            On(() => Control<TextBox>("file").Text = file);
            Press("Скачать");
        }

        internal string[] Dialogs { get { return On(() => Application.OpenForms.Cast<Form>().Where(f => f != Form && f.Visible).Select(f => f.Text).ToArray()); } }

        /// <summary>Waits for an open dialog with this button, clicks it and returns the dialog's title.</summary>
        internal string Answer(string button, Action<Form> fill = null)
        {
            string title = null;
            Support.Until(() => On(() =>
            {
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != Form && f.Visible).ToArray())
                {
                    Button found = Find<Button>(dialog, b => b.Text == button && b.Visible);
                    if (found == null) continue;
                    if (fill != null) fill(dialog);
                    title = dialog.Text;
                    dialog.BeginInvoke((Action)found.PerformClick);
                    return true;
                }
                return false;
            }), "a dialog with " + button);
            return title;
        }

        /// <summary>Answers the save dialog with this path.</summary>
        internal void SaveAs(string path)
        {
            Answer("Save", dialog => Find<ComboBox>(dialog, c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path);
        }

        internal void Close() { Post(Form.Close); }

        public void Dispose()
        {
            if (Closed) return;
            On(() => Control<CheckBox>("Несохранённые изменения").Checked = false);
            Close();
            Support.Until(() => Closed || Dialogs.Length > 0, "the window to close");
            if (!Closed) Post(Form.Dispose);
        }
    }
}
