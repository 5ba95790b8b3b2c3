using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ExcelAddIn1;
using Microsoft.Office.Tools.Ribbon;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace CysaFen.AddIn.Tests
{
    /// <summary>
    /// Starts the add-in once for all tests the way the example host does (ExcelHostProgram.LoadAddIn
    /// on the Excel stand-in, shown in the host window) on its own UI thread. Tests run their steps on
    /// that thread through Ui(...). Message boxes and other modal dialogs the add-in shows are noted in
    /// Messages and closed, so a test can check the code's own message.
    /// </summary>
    public sealed class AddInFixture : IDisposable
    {
        private readonly ManualResetEventSlim _ready = new ManualResetEventSlim();
        private readonly Thread _ui;
        private Exception _startError;
        private readonly List<string> _messages = new List<string>();

        public Excel.Application App { get; private set; }
        internal ThisAddIn AddIn { get; private set; }
        internal Ribbon1 Ribbon => Globals.Ribbons.Ribbon1;
        public Excel.HostWindow Window { get; private set; }

        /// <summary>Answers the next dialogs (by their title or text) instead of closing them.</summary>
        public Func<Form, DialogResult?> DialogHandler { get; set; }

        public AddInFixture()
        {
            Environment.SetEnvironmentVariable("CYSAFEN_TOOL_HOST", "1");
            _ui = new Thread(() =>
            {
                try
                {
                    App = new Excel.Application();
                    App.Workbooks.Open(StartBook());
                    AddIn = ExcelHostProgram.LoadAddIn(App);
                    Window = new Excel.HostWindow(AddIn);
                    var watcher = new System.Windows.Forms.Timer { Interval = 150 };
                    watcher.Tick += (s, e) => AnswerDialogs();
                    watcher.Start();
                    Window.Shown += (s, e) => _ready.Set();
                    Application.Run(Window);
                    // As the example does once its window has closed.
                    Microsoft.Office.Tools.AddInBase.Stop(AddIn);
                }
                catch (Exception error)
                {
                    _startError = error;
                    _ready.Set();
                }
            });
            _ui.SetApartmentState(ApartmentState.STA);
            _ui.IsBackground = true;
            _ui.Start();
            if (!_ready.Wait(TimeSpan.FromSeconds(90)) || _startError != null)
                throw new InvalidOperationException("The add-in did not start.", _startError);
        }

        /// <summary>The workbook on the example's command line: one whose cell links a page of a PDF.</summary>
        private string StartBook()
        {
            string dir = TestDocuments.NewFolder(), book = System.IO.Path.Combine(dir, "start.xlsx");
            string pdf = TestDocuments.Pdf(System.IO.Path.Combine(dir, "start.pdf"), new[] { "Start page" });
            Excel.Workbook wb = App.Workbooks.Add();
            ((Excel.Worksheet)wb.ActiveSheet).Range["B2"].AddComment("#snip:highlight:" + pdf + "|1|72,72,200,30|#FFD666");
            wb.SaveAs(book);
            wb.Close();
            return book;
        }

        public IReadOnlyList<string> Messages { get { lock (_messages) return _messages.ToList(); } }

        public void ClearMessages() { lock (_messages) _messages.Clear(); }

        public T Ui<T>(Func<T> step) => (T)Window.Invoke(step);

        public void Ui(Action step) => Window.Invoke(step);

        /// <summary>Polls the condition on the UI thread until it holds or the time runs out.</summary>
        public bool WaitFor(Func<bool> condition, int timeoutMs = 30000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < end)
            {
                if (Ui(condition)) return true;
                Thread.Sleep(100);
            }
            return Ui(condition);
        }

        /// <summary>Raises a ribbon control's Click as its handler sees it, also where the licence
        /// leaves the control disabled (tries begin behind the licence check); a toggle flips first.</summary>
        public void RaiseClick(RibbonControl control)
        {
            Ui(() =>
            {
                if (control is RibbonToggleButton toggle) toggle.Checked = !toggle.Checked;
                var click = (MulticastDelegate)typeof(RibbonControl)
                    .GetField("Click", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .GetValue(control);
                click?.DynamicInvoke(control, new RibbonControlEventArgs(control));
            });
        }

        private void AnswerDialogs()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (ReferenceEquals(form, Window) || !form.Modal || !form.Visible) continue;
                // Mono's message box draws its text itself and keeps it in a field.
                object boxText = form.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(form);
                string text = form.Text + ": " + (boxText ?? string.Join(" ", Descendants(form).OfType<Label>().Select(l => l.Text)));
                lock (_messages) _messages.Add(text);
                DialogResult? answer = DialogHandler?.Invoke(form);
                if (answer == null && form.GetType().Name != "MessageBoxForm") answer = DialogResult.Cancel;
                form.DialogResult = answer ?? DialogResult.OK;
            }
        }

        private static IEnumerable<Control> Descendants(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control nested in Descendants(child)) yield return nested;
            }
        }

        public void Dispose()
        {
            try
            {
                Ui(() =>
                {
                    foreach (Excel.Workbook wb in App.Workbooks) wb.Saved = true;
                    Window.Close();
                });
                _ui.Join(TimeSpan.FromSeconds(30));
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }
    }

    [CollectionDefinition("AddIn")]
    public sealed class AddInCollection : ICollectionFixture<AddInFixture> { }
}
