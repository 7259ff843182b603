// Stand-in Eto platform (no Eto platform package is served): the platform, the application, the
// form and fonts, through System.Windows.Forms. Members that nothing calls throw
// NotImplementedException.
using System;
using Eto.Drawing;
using Eto.Forms;
using SD = System.Drawing;
using SWF = System.Windows.Forms;

namespace EtoWinForms
{
    public class WinFormsPlatform : Eto.Platform
    {
        public override string ID => "WinFormsStandIn";

        public override bool IsDesktop => true;

        public WinFormsPlatform()
        {
            Add<Application.IHandler>(() => new ApplicationHandler());
            Add<Form.IHandler>(() => new FormHandler());
            Add<Panel.IHandler>(() => new PanelHandler());
            Add<TableLayout.IHandler>(() => new TableLayoutHandler());
            Add<Label.IHandler>(() => new LabelHandler());
            Add<Button.IHandler>(() => new ButtonHandler());
            Add<NumericStepper.IHandler>(() => new NumericStepperHandler());
            Add<TextArea.IHandler>(() => new TextAreaHandler());
            Add<Expander.IHandler>(() => new Eto.Forms.ThemedControls.ThemedExpanderHandler());
            Add<Font.IHandler>(() => new FontHandler());
            Add<FontFamily.IHandler>(() => new FontFamilyHandler());
        }
    }

    public class ApplicationHandler : Eto.WidgetHandler<object, Application, Application.ICallback>, Application.IHandler
    {
        // Invoke and AsyncInvoke need a control whose handle was made on the UI thread.
        private readonly SWF.Control _invoker = new SWF.Control();

        public ApplicationHandler()
        {
            SWF.Application.EnableVisualStyles();
            _ = _invoker.Handle;
        }

        public override void AttachEvent(string id) { }

        public void Run()
        {
            Callback.OnInitialized(Widget, EventArgs.Empty);
            SWF.Application.Run();
        }

        public void Quit()
        {
            foreach (SWF.Form form in new System.Collections.ArrayList(SWF.Application.OpenForms)) form.Close();
            SWF.Application.ExitThread();
        }

        public void Invoke(Action action)
        {
            if (_invoker.InvokeRequired) _invoker.Invoke(action);
            else action();
        }

        /// <summary>Control.BeginInvoke swallows exceptions, so they are printed here.</summary>
        public void AsyncInvoke(Action action) => _invoker.BeginInvoke(new Action(() =>
        {
            try { action(); }
            catch (Exception ex) { Console.Error.WriteLine(ex); }
        }));

        public bool QuitIsSupported => true;
        public void Attach(object context) { }
        public void OnMainFormChanged() { }
        public void Open(string url) => throw new NotImplementedException();
        public void Restart() => throw new NotImplementedException();
        public void RunIteration() => SWF.Application.DoEvents();
        public Keys CommonModifier => Keys.Control;
        public Keys AlternateModifier => Keys.Alt;
        public string BadgeLabel { get; set; }
        /// <summary>
        /// Always true in this stub, unlike Eto, which reports whether the application is the
        /// active one.
        /// </summary>
        public bool IsActive => true;
        public Theme Theme { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    }

    public class FormHandler : ContainerHandler<SWF.Form, Form, Form.ICallback>, Form.IHandler
    {
        public FormHandler()
        {
            Control = new SWF.Form { StartPosition = SWF.FormStartPosition.Manual, Location = new SD.Point(0, 0) };
            Control.Shown += (s, e) => Callback.OnShown(Widget, EventArgs.Empty);
            Control.FormClosing += (s, e) =>
            {
                var args = new System.ComponentModel.CancelEventArgs();
                Callback.OnClosing(Widget, args);
                e.Cancel = args.Cancel;
            };
            // A closed form is disposed, as its native window is gone.
            Control.FormClosed += (s, e) =>
            {
                Callback.OnClosed(Widget, EventArgs.Empty);
                Widget.Dispose();
            };
        }

        public void Show() => Control.Show();
        public void Close() => Control.Close();
        public void BringToFront() { Control.BringToFront(); Control.Activate(); }
        public void SendToBack() => Control.SendToBack();
        public void SetOwner(Window owner) { if (owner != null) Control.Owner = (SWF.Form)owner.ControlObject; }

        public string Title { get => Control.Text; set => Control.Text = value; }
        public bool Resizable
        {
            get => Control.FormBorderStyle == SWF.FormBorderStyle.Sizable;
            set => Control.FormBorderStyle = value ? SWF.FormBorderStyle.Sizable : SWF.FormBorderStyle.FixedSingle;
        }
        public new Point Location { get => new Point(Control.Left, Control.Top); set => Control.Location = new SD.Point(value.X, value.Y); }
        public Rectangle Bounds { get => new Rectangle(Control.Left, Control.Top, Control.Width, Control.Height); set => Control.Bounds = new SD.Rectangle(value.X, value.Y, value.Width, value.Height); }
        /// <summary>
        /// The setter is ignored, so Show always activates the form, unlike Eto, where false shows
        /// it without taking focus.
        /// </summary>
        public bool ShowActivated { get => true; set { } }
        public bool CanFocus { get => true; set { } }
        public bool Topmost { get => Control.TopMost; set => Control.TopMost = value; }
        public bool ShowInTaskbar { get => Control.ShowInTaskbar; set => Control.ShowInTaskbar = value; }
        public bool Maximizable { get => Control.MaximizeBox; set => Control.MaximizeBox = value; }
        public bool Minimizable { get => Control.MinimizeBox; set => Control.MinimizeBox = value; }
        public bool Closeable { get => true; set { } }
        public double Opacity { get => Control.Opacity; set => Control.Opacity = value; }
        /// <summary>
        /// Fixed at 1 whatever the display scaling, unlike Eto, which reports the screen's scale.
        /// </summary>
        public float LogicalPixelSize => 1f;
        public bool AutoSize { get => false; set { } }
        public bool MovableByWindowBackground { get => false; set { } }
        /// <summary>
        /// The getter always gives Normal, even for a form the user maximized or minimized, unlike
        /// Eto.
        /// </summary>
        public WindowState WindowState { get => WindowState.Normal; set => throw new NotImplementedException(); }
        public WindowStyle WindowStyle { get => WindowStyle.Default; set => throw new NotImplementedException(); }
        public Rectangle RestoreBounds => Bounds;
        public ToolBar ToolBar { get => null; set => throw new NotImplementedException(); }
        public MenuBar Menu { get => null; set => throw new NotImplementedException(); }
        public Icon Icon { get => null; set { } }
        public Screen Screen => throw new NotImplementedException();
    }

    public class FontFamilyHandler : Eto.WidgetHandler<SD.FontFamily, FontFamily>, FontFamily.IHandler
    {
        public void Create(string familyName)
        {
            switch (familyName)
            {
                case FontFamilies.MonospaceFamilyName: Control = SD.FontFamily.GenericMonospace; break;
                case FontFamilies.SerifFamilyName: Control = SD.FontFamily.GenericSerif; break;
                case FontFamilies.SansFamilyName: Control = SD.FontFamily.GenericSansSerif; break;
                default: Control = new SD.FontFamily(familyName); break;
            }
        }

        public string Name => Control.Name;
        public string LocalizedName => Control.Name;
        public System.Collections.Generic.IEnumerable<FontTypeface> Typefaces => throw new NotImplementedException();
        public void CreateFromFiles(System.Collections.Generic.IEnumerable<string> fileNames) => throw new NotImplementedException();
        public void CreateFromStreams(System.Collections.Generic.IEnumerable<System.IO.Stream> streams) => throw new NotImplementedException();
    }

    public class FontHandler : Eto.WidgetHandler<SD.Font, Font>, Font.IHandler
    {
        public FontHandler() { }
        public FontHandler(SD.Font font) { Control = font; }

        /// <summary>
        /// The decoration is ignored, so underline and strikethrough are lost, unlike Eto.
        /// </summary>
        public void Create(FontFamily family, float size, FontStyle style, FontDecoration decoration)
        {
            var native = SD.FontStyle.Regular;
            if ((style & FontStyle.Bold) != 0) native |= SD.FontStyle.Bold;
            if ((style & FontStyle.Italic) != 0) native |= SD.FontStyle.Italic;
            Control = new SD.Font((SD.FontFamily)family.ControlObject, size, native);
        }

        /// <summary>
        /// The systemFont kind is ignored and every system font is the default font, unlike Eto,
        /// which picks a font for each kind, such as bold or menu.
        /// </summary>
        public void Create(SystemFont systemFont, float? size, FontDecoration decoration) =>
            Control = new SD.Font(SD.SystemFonts.DefaultFont.FontFamily, size ?? SD.SystemFonts.DefaultFont.Size);

        public void Create(FontTypeface typeface, float size, FontDecoration decoration) => throw new NotImplementedException();

        public float Size => Control.Size;
        public string FamilyName => Control.FontFamily.Name;
        public FontStyle FontStyle => (Control.Bold ? FontStyle.Bold : FontStyle.None) | (Control.Italic ? FontStyle.Italic : FontStyle.None);
        public FontDecoration FontDecoration => FontDecoration.None;
        public FontFamily Family => throw new NotImplementedException();
        public FontTypeface Typeface => throw new NotImplementedException();
        /// <summary>
        /// Fixed fractions of the size rather than metrics of the font, unlike Eto, which reads
        /// them from the font family's design metrics.
        /// </summary>
        public float XHeight => Control.Size * 0.5f;
        public float Ascent => Control.Size;
        public float Descent => Control.Size * 0.25f;
        public float LineHeight => Control.GetHeight();
        public float Leading => 0f;
        public float Baseline => Control.Size;
        public float UnderlinePosition => 1f;
        public float UnderlineThickness => 1f;
        public SizeF MeasureString(string text)
        {
            var size = SWF.TextRenderer.MeasureText(text, Control);
            return new SizeF(size.Width, size.Height);
        }
    }
}
