// Stand-in for Microsoft Edge WebView2's WinForms control (Microsoft.Web.WebView2.WinForms), which
// cannot run under Mono. In place of the web page it shows a page panel with which a person, or a
// test, does what the page would do: follow links, open windows, load frames, hand over
// downloads, ask permissions, meet a certificate error or an unreachable server and keep unsaved
// changes.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Uri Source { get { return CoreWebView2 == null ? null : CoreWebView2.Source; } }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            var core = CoreWebView2 = new CoreWebView2();
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(16), BackColor = Color.White };
            var address = new TextBox { Name = "address", Width = 700 };
            var file = new TextBox { Name = "file", Width = 700 };
            var result = new Label { Name = "result", AutoSize = true };
            var byScript = new CheckBox { Text = "Действие скрипта, а не пользователя", AutoSize = true };
            var unsaved = new CheckBox { Text = "Несохранённые изменения", AutoSize = true };
            Func<string, Action, Button> button = (text, action) => { var b = new Button { Text = text, AutoSize = true }; b.Click += delegate { action(); }; return b; };
            address.KeyDown += (sender, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; core.Follow(address.Text, !byScript.Checked); } };
            unsaved.CheckedChanged += delegate { core.UnsavedChanges = unsaved.Checked; };
            core.SourceChanged += delegate { address.Text = core.Source.AbsoluteUri; };
            panel.Controls.AddRange(new Control[]
            {
                new Label { Text = "Страница (заглушка WebView2). Адрес, Enter — перейти по ссылке:", AutoSize = true }, address,
                button("Открыть в новом окне", () => core.OpenWindow(address.Text, !byScript.Checked)),
                button("Загрузить во фрейме", () => result.Text = core.LoadFrame(address.Text, !byScript.Checked) ? "Фрейм загружен" : "Фрейм отменён"),
                new Label { Text = "Файл, который страница отдаёт по blob-адресу:", AutoSize = true }, file,
                button("Скачать", () => core.Download(address.Text, file.Text)),
                button("Запросить разрешение", () => result.Text = "Разрешение: " + core.RequestPermission()),
                button("Ошибка сертификата", core.CertificateError),
                button("Сервер недоступен", core.ServerUnreachable),
                unsaved, byScript, result
            });
            Controls.Add(panel);
            return Task.CompletedTask;
        }
    }
}
