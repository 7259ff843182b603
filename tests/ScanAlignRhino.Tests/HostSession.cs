using System;
using System.Linq;
using System.Threading;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using ScanAlignRhino.UI;
using Xunit;

namespace ScanAlignRhino.Tests
{
    /// <summary>One Eto application on its own UI thread, as the host runs it, for all window tests.</summary>
    public sealed class UiThread : IDisposable
    {
        public UiThread()
        {
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                var app = new Application(new EtoWinForms.WinFormsPlatform());
                ready.Set();
                app.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
        }

        public void Dispose() => Application.Instance.AsyncInvoke(Application.Instance.Quit);
    }

    [CollectionDefinition("window")]
    public class WindowCollection : ICollectionFixture<UiThread> { }

    /// <summary>A host with the given objects, its ScanAlign window open, driven on the UI thread.</summary>
    public sealed class HostSession : IDisposable
    {
        public readonly RhinoHost.Host Host;
        public readonly Form Form;

        public HostSession(params GeometryBase[] objects)
        {
            Localization.Current = UiLanguage.Italiano;
            Host = Ui(() => new RhinoHost.Host("ScanAlignRhino", new string[0]));
            foreach (var g in objects) Host.Doc.Objects.Add(g);
            Form = Ui(() => { Host.Execute("ScanAlign"); return OpenForm(); });
        }

        public static T Ui<T>(Func<T> f) => Application.Instance.Invoke(f);
        public static void Ui(Action a) => Application.Instance.Invoke(a);

        public Form OpenForm() => (Form)typeof(ScanAlignCommand).GetField("_form", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(ScanAlignCommand.Instance);

        /// <summary>The button showing Localization.T(key); "IT" and "EN" are no keys and show themselves.</summary>
        public Button Button(string key) => Ui(() => Form.Children.OfType<Button>().Single(b => b.Text == Localization.T(key)));
        public string Label(string prefixKey) => Ui(() => Form.Children.OfType<Label>().Select(l => l.Text).First(t => t.StartsWith(Localization.T(prefixKey).Substring(0, 6))));
        public string Status => Ui(() => Form.Children.OfType<Label>().Select(l => l.Text).First(t => t.StartsWith(Localization.T("StatusReady").Substring(0, 6))));
        public string Log => Ui(() => Form.Children.OfType<TextArea>().Single().Text);
        public void Click(string key) { var b = Button(key); Ui(() => b.PerformClick()); }

        /// <summary>Answers the pick with the line typed at the host's command line.</summary>
        public void Pick(bool target, string answer)
        {
            Host.Answer(answer);
            Click(target ? "PickTargetButton" : "PickSourceButton");
        }

        public GeometryBase Geometry(int number) => Host.Doc.Objects.InOrder[number - 1].Geometry;

        /// <summary>Clicks Align and waits until the run has ended.</summary>
        public string Align()
        {
            Click("AlignButton");
            var align = Button("AlignButton");
            for (int i = 0; i < 1200 && !Ui(() => align.Enabled); i++) Thread.Sleep(100);
            Thread.Sleep(200);
            return Status;
        }

        public void Dispose() => Ui(() => { if (!Form.IsDisposed) Form.Close(); });
    }
}
