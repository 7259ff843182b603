// Stand-in Eto platform (no Eto platform package is served): handlers that show the Eto controls
// ScanAlign uses through System.Windows.Forms, written from Eto's handler interfaces. Members that
// nothing calls throw NotImplementedException.
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using SD = System.Drawing;
using SWF = System.Windows.Forms;

namespace EtoWinForms
{
    internal static class Convert
    {
        public static SD.Color ToSD(this Color c) => SD.Color.FromArgb(c.Ab, c.Rb, c.Gb, c.Bb);
        public static Color ToEto(this SD.Color c) => Color.FromArgb(c.R, c.G, c.B, c.A);
        public static SD.Size ToSD(this Size s) => new SD.Size(s.Width, s.Height);
        public static Size ToEto(this SD.Size s) => new Size(s.Width, s.Height);
        public static SWF.Padding ToSWF(this Padding p) => new SWF.Padding(p.Left, p.Top, p.Right, p.Bottom);
        public static Padding ToEto(this SWF.Padding p) => new Padding(p.Left, p.Top, p.Right, p.Bottom);
        /// <summary>Themed handlers (Expander) are built of Eto controls, so their object is unwrapped.</summary>
        public static SWF.Control Native(this Control control) =>
            control.ControlObject is Control inner ? inner.Native() : (SWF.Control)control.ControlObject;
    }

    /// <summary>The members of Control.IHandler shared by every handler here.</summary>
    public abstract class ControlHandler<TControl, TWidget, TCallback> : Eto.WidgetHandler<TControl, TWidget, TCallback>, Control.IHandler
        where TControl : SWF.Control
        where TWidget : Control
        where TCallback : Control.ICallback
    {
        /// <summary>Events are raised from the native ones that each handler always hooks.</summary>
        public override void AttachEvent(string id) { }

        public virtual IEnumerable<Control> VisualControls => Enumerable.Empty<Control>();

        public Color BackgroundColor { get => Control.BackColor.ToEto(); set => Control.BackColor = value.ToSD(); }
        public Size Size { get => Control.Size.ToEto(); set => Control.Size = value.ToSD(); }
        public int Width { get => Control.Width; set => Control.Width = value; }
        public int Height { get => Control.Height; set => Control.Height = value; }
        public bool Enabled { get => Control.Enabled; set => Control.Enabled = value; }
        public bool Visible { get => Control.Visible; set => Control.Visible = value; }
        public bool HasFocus => Control.Focused;
        public void Focus() => Control.Focus();
        public void SuspendLayout() => Control.SuspendLayout();
        public void ResumeLayout() => Control.ResumeLayout();
        public void Invalidate(bool invalidateChildren) => Control.Invalidate(invalidateChildren);
        /// <summary>
        /// The rectangle is ignored and the whole control is invalidated, unlike Eto, which
        /// repaints only that area.
        /// </summary>
        public void Invalidate(Rectangle rect, bool invalidateChildren) => Control.Invalidate(invalidateChildren);
        public virtual void OnPreLoad(EventArgs e) { }
        public virtual void OnLoad(EventArgs e) { }
        public virtual void OnLoadComplete(EventArgs e) { }
        public virtual void OnUnLoad(EventArgs e) { }
        public void SetParent(Container oldParent, Container newParent) { }
        public void UpdateLayout() => Control.PerformLayout();
        public SizeF GetPreferredSize(SizeF availableSize) => Control.GetPreferredSize(new SD.Size((int)availableSize.Width, (int)availableSize.Height)).ToEto();
        public Point Location => new Point(Control.Left, Control.Top);
        /// <summary>
        /// Only stored: no tooltip is ever shown, unlike Eto, where setting ToolTip shows it when
        /// the pointer rests on the control.
        /// </summary>
        public string ToolTip { get; set; }
        public int TabIndex { get => Control.TabIndex; set => Control.TabIndex = value; }
        public bool TabStop { get => Control.TabStop; set => Control.TabStop = value; }
        /// <summary>
        /// Only stored: right-clicking shows no menu, unlike Eto, which opens the assigned
        /// ContextMenu.
        /// </summary>
        public ContextMenu ContextMenu { get; set; }
        public IEnumerable<string> SupportedPlatformCommands => Enumerable.Empty<string>();

        public void MapPlatformCommand(string systemCommand, Command command) => throw new NotImplementedException();
        public PointF PointFromScreen(PointF point) => throw new NotImplementedException();
        public PointF PointToScreen(PointF point) => throw new NotImplementedException();
        public void DoDragDrop(DataObject data, DragEffects allowedEffects, Image image, PointF cursorOffset) => throw new NotImplementedException();
        public Window GetNativeParentWindow() => throw new NotImplementedException();
        public bool CaptureMouse() => throw new NotImplementedException();
        public void ReleaseMouseCapture() => throw new NotImplementedException();
        public void AddGesture(Gesture gesture) => throw new NotImplementedException();
        public void ClearGestures() => throw new NotImplementedException();
        public void RemoveGesture(Gesture gesture) => throw new NotImplementedException();
        public Cursor Cursor { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool AllowDrop { get => false; set => throw new NotImplementedException(); }
        /// <summary>
        /// Always false in this stub, unlike Eto, which reports whether the control holds the mouse
        /// capture.
        /// </summary>
        public bool IsMouseCaptured => false;

        // CommonControl.IHandler and TextControl.IHandler, for the handlers that declare them.
        public Font Font
        {
            get => Control.Font == null ? null : new Font(new FontHandler(Control.Font));
            set { if (value != null) Control.Font = (SD.Font)value.ControlObject; }
        }
        public string Text { get => Control.Text; set => Control.Text = value; }
        public Color TextColor { get => Control.ForeColor.ToEto(); set => Control.ForeColor = value.ToSD(); }
    }

    /// <summary>Containers hand on their size and padding, and list their children for the load walk.</summary>
    public abstract class ContainerHandler<TControl, TWidget, TCallback> : ControlHandler<TControl, TWidget, TCallback>, Container.IHandler
        where TControl : SWF.Control
        where TWidget : Container
        where TCallback : Control.ICallback
    {
        public virtual Size ClientSize { get => Control.ClientSize.ToEto(); set => Control.ClientSize = value.ToSD(); }
        public bool RecurseToChildren => true;
        public virtual Padding Padding { get => Control.Padding.ToEto(); set => Control.Padding = value.ToSWF(); }
        public Size MinimumSize { get => Control.MinimumSize.ToEto(); set => Control.MinimumSize = value.ToSD(); }

        private Control _content;

        /// <summary>The one child, docked to fill (Panel and Window).</summary>
        public Control Content
        {
            get => _content;
            set
            {
                Control.SuspendLayout();
                if (_content != null) Control.Controls.Remove(_content.Native());
                _content = value;
                if (value != null)
                {
                    var native = value.Native();
                    native.Dock = SWF.DockStyle.Fill;
                    Control.Controls.Add(native);
                }
                Control.ResumeLayout();
            }
        }

        public override IEnumerable<Control> VisualControls => _content == null ? Enumerable.Empty<Control>() : new[] { _content };
    }

    public class PanelHandler : ContainerHandler<SWF.Panel, Panel, Panel.ICallback>, Panel.IHandler
    {
        public PanelHandler()
        {
            // A plain WinForms panel keeps 200x100 and leaves tall empty rows.
            Control = new FitPanel { AutoSize = true, AutoSizeMode = SWF.AutoSizeMode.GrowAndShrink, Margin = SWF.Padding.Empty };
        }
    }

    public class TableLayoutHandler : ContainerHandler<SWF.TableLayoutPanel, TableLayout, TableLayout.ICallback>, TableLayout.IHandler
    {
        private readonly List<(Control Control, int X, int Y)> _cells = new List<(Control, int, int)>();
        private Size _spacing;

        public TableLayoutHandler()
        {
            Control = new SWF.TableLayoutPanel { AutoSize = true, AutoSizeMode = SWF.AutoSizeMode.GrowAndShrink, Margin = SWF.Padding.Empty };
        }

        private bool[] _columnScale, _rowScale;

        public void CreateControl(int columns, int rows)
        {
            Control.ColumnCount = columns;
            Control.RowCount = rows;
            _columnScale = new bool[columns];
            _rowScale = new bool[rows];
            ApplyScales();
        }

        public bool GetColumnScale(int column) => _columnScale[column];
        public void SetColumnScale(int column, bool scale) { _columnScale[column] = scale; ApplyScales(); }
        public bool GetRowScale(int row) => _rowScale[row];
        public void SetRowScale(int row, bool scale) { _rowScale[row] = scale; ApplyScales(); }

        /// <summary>Scaled columns and rows share the room left; with none scaled, the last one is.</summary>
        private void ApplyScales()
        {
            Control.ColumnStyles.Clear();
            Control.RowStyles.Clear();
            bool anyColumn = _columnScale.Contains(true), anyRow = _rowScale.Contains(true);
            for (int i = 0; i < _columnScale.Length; i++)
                Control.ColumnStyles.Add(_columnScale[i] || (!anyColumn && i == _columnScale.Length - 1) ? new SWF.ColumnStyle(SWF.SizeType.Percent, 100f) : new SWF.ColumnStyle(SWF.SizeType.AutoSize));
            for (int i = 0; i < _rowScale.Length; i++)
                Control.RowStyles.Add(_rowScale[i] || (!anyRow && i == _rowScale.Length - 1) ? new SWF.RowStyle(SWF.SizeType.Percent, 100f) : new SWF.RowStyle(SWF.SizeType.AutoSize));
        }

        public Size Spacing
        {
            get => _spacing;
            set { _spacing = value; foreach (var cell in _cells) SetMargin(cell.Control, cell.X, cell.Y); }
        }

        /// <summary>WinForms tables have no spacing: each cell but the last of a row or column gets a margin.</summary>
        private void SetMargin(Control child, int x, int y) =>
            child.Native().Margin = new SWF.Padding(0, 0, x + 1 < Control.ColumnCount ? _spacing.Width : 0, y + 1 < Control.RowCount ? _spacing.Height : 0);

        /// <summary>A null child leaves the cell empty.</summary>
        public void Add(Control child, int x, int y)
        {
            if (child == null) return;
            var native = child.Native();
            native.Dock = SWF.DockStyle.Fill;
            _cells.Add((child, x, y));
            SetMargin(child, x, y);
            Control.Controls.Add(native, x, y);
        }

        public void Move(Control child, int x, int y) => throw new NotImplementedException();

        public void Remove(Control child)
        {
            _cells.RemoveAll(c => c.Control == child);
            Control.Controls.Remove(child.Native());
        }

        public void Update() => Control.PerformLayout();

        public override IEnumerable<Control> VisualControls => _cells.Select(c => c.Control).ToArray();
    }

    /// <summary>
    /// A wrapping label asks for no width of its own and for the height of its text at the width
    /// its cell gave it; a new width lays the parent out again.
    /// </summary>
    internal sealed class WrapLabel : SWF.Label
    {
        public bool WrapWords;

        public override SD.Size GetPreferredSize(SD.Size proposedSize)
        {
            if (!WrapWords || Width <= 1) return base.GetPreferredSize(proposedSize);
            var size = SWF.TextRenderer.MeasureText(Text, Font, new SD.Size(Width - Padding.Horizontal, 0), SWF.TextFormatFlags.WordBreak);
            return new SD.Size(1, size.Height + Padding.Vertical);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            if (WrapWords && GetPreferredSize(SD.Size.Empty).Height != Height) Parent?.PerformLayout();
        }
    }

    /// <summary>A panel as large as its one docked child and its padding.</summary>
    internal sealed class FitPanel : SWF.Panel
    {
        public override SD.Size GetPreferredSize(SD.Size proposedSize)
        {
            var size = Controls.Count == 0 ? SD.Size.Empty : Controls[0].GetPreferredSize(proposedSize) + Controls[0].Margin.Size;
            return size + Padding.Size;
        }
    }

    public class LabelHandler : ControlHandler<SWF.Label, Label, Label.ICallback>, Label.IHandler
    {
        public LabelHandler()
        {
            Control = new WrapLabel { AutoSize = true };
            Control.TextChanged += (s, e) => Control.Parent?.PerformLayout();
        }

        public WrapMode Wrap
        {
            get => ((WrapLabel)Control).WrapWords ? WrapMode.Word : WrapMode.None;
            set => ((WrapLabel)Control).WrapWords = value != WrapMode.None;
        }

        /// <summary>
        /// The getter always gives Left whatever the label shows, and setting any alignment throws,
        /// unlike Eto, which aligns the text as asked.
        /// </summary>
        public TextAlignment TextAlignment { get => TextAlignment.Left; set => throw new NotImplementedException(); }
        public VerticalAlignment VerticalAlignment { get => VerticalAlignment.Center; set => throw new NotImplementedException(); }
        public TextTrimming Trimming { get => TextTrimming.None; set => throw new NotImplementedException(); }
        /// <summary>
        /// The setter is ignored and the getter always gives false, unlike Eto, which keeps the
        /// value and treats an ampersand in the text as a mnemonic.
        /// </summary>
        public bool UseMnemonic { get => false; set { } }
        public bool AlwaysShowMnemonic { get => false; set { } }
    }

    public class ButtonHandler : ControlHandler<SWF.Button, Button, Button.ICallback>, Button.IHandler
    {
        public ButtonHandler()
        {
            // Flat, so that BackgroundColor shows.
            Control = new SWF.Button { AutoSize = true, AutoSizeMode = SWF.AutoSizeMode.GrowAndShrink, FlatStyle = SWF.FlatStyle.Flat, UseMnemonic = false };
            Control.Click += (s, e) => Callback.OnClick(Widget, EventArgs.Empty);
        }

        public Image Image { get => null; set => throw new NotImplementedException(); }
        public ButtonImagePosition ImagePosition { get => ButtonImagePosition.Left; set => throw new NotImplementedException(); }
        public bool ImageNextToText { get => false; set => throw new NotImplementedException(); }
        public Size MinimumSize { get => Control.MinimumSize.ToEto(); set => Control.MinimumSize = value.ToSD(); }
        public bool UseMnemonic { get => false; set { } }
        public bool AlwaysShowMnemonic { get => false; set { } }
    }

    /// <summary>Mono's NumericUpDown asks for, and takes, a height of a few pixels; this one keeps its text's.</summary>
    internal sealed class Stepper : SWF.NumericUpDown
    {
        public override SD.Size GetPreferredSize(SD.Size proposedSize) => new SD.Size(Width, PreferredHeight);

        protected override void SetBoundsCore(int x, int y, int width, int height, SWF.BoundsSpecified specified) =>
            base.SetBoundsCore(x, y, width, Math.Max(height, PreferredHeight), specified);
    }

    public class NumericStepperHandler : ControlHandler<SWF.NumericUpDown, NumericStepper, NumericStepper.ICallback>, NumericStepper.IHandler
    {
        // NumericUpDown throws outside its range, so the wanted value is kept and clamped whenever
        // the range changes.
        private double _wanted;

        public NumericStepperHandler()
        {
            Control = new Stepper { Minimum = decimal.MinValue, Maximum = decimal.MaxValue };
            Control.ValueChanged += (s, e) => Callback.OnValueChanged(Widget, EventArgs.Empty);
        }

        private void Apply() => Control.Value = (decimal)Math.Min(Math.Max(_wanted, MinValue), MaxValue);

        public double Value { get => (double)Control.Value; set { _wanted = value; Apply(); } }
        public double MinValue { get => (double)Control.Minimum; set { Control.Minimum = (decimal)Math.Max(value, -7.9e27); Apply(); } }
        public double MaxValue { get => (double)Control.Maximum; set { Control.Maximum = (decimal)Math.Min(value, 7.9e27); Apply(); } }
        public int DecimalPlaces { get => Control.DecimalPlaces; set => Control.DecimalPlaces = value; }
        /// <summary>
        /// The setter is ignored and the getter gives DecimalPlaces, unlike Eto, which keeps
        /// MaximumDecimalPlaces apart and shows extra digits up to it.
        /// </summary>
        public int MaximumDecimalPlaces { get => Control.DecimalPlaces; set { } }
        public double Increment { get => (double)Control.Increment; set => Control.Increment = (decimal)value; }
        public bool ReadOnly { get => Control.ReadOnly; set => Control.ReadOnly = value; }
        public string FormatString { get => null; set => throw new NotImplementedException(); }
        public System.Globalization.CultureInfo CultureInfo { get => System.Globalization.CultureInfo.CurrentCulture; set => throw new NotImplementedException(); }
        public bool Wrap { get => false; set => throw new NotImplementedException(); }
        public TextAlignment TextAlignment { get => TextAlignment.Left; set => throw new NotImplementedException(); }
    }

    public class TextAreaHandler : ControlHandler<SWF.TextBox, TextArea, TextArea.ICallback>, TextArea.IHandler
    {
        public TextAreaHandler()
        {
            Control = new SWF.TextBox { Multiline = true, ScrollBars = SWF.ScrollBars.Vertical, WordWrap = true };
            Control.TextChanged += (s, e) => Callback.OnTextChanged(Widget, EventArgs.Empty);
        }

        public void Append(string text, bool scrollToCursor)
        {
            Control.AppendText(text);
            if (scrollToCursor) ScrollToEnd();
        }

        public bool ReadOnly { get => Control.ReadOnly; set => Control.ReadOnly = value; }
        public bool Wrap { get => Control.WordWrap; set => Control.WordWrap = value; }
        public int TextLength => Control.TextLength;
        public void SelectAll() => Control.SelectAll();
        public void ScrollToEnd() { Control.SelectionStart = Control.TextLength; Control.ScrollToCaret(); }
        public void ScrollToStart() { Control.SelectionStart = 0; Control.ScrollToCaret(); }
        public void ScrollTo(Range<int> range) => throw new NotImplementedException();
        public string SelectedText { get => Control.SelectedText; set => Control.SelectedText = value; }
        public Range<int> Selection { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public int CaretIndex { get => Control.SelectionStart; set => Control.SelectionStart = value; }
        public bool AcceptsTab { get => Control.AcceptsTab; set => Control.AcceptsTab = value; }
        public bool AcceptsReturn { get => Control.AcceptsReturn; set => Control.AcceptsReturn = value; }
        public TextReplacements TextReplacements { get => TextReplacements.None; set { } }
        public TextReplacements SupportedTextReplacements => TextReplacements.None;
        public TextAlignment TextAlignment { get => TextAlignment.Left; set => throw new NotImplementedException(); }
        public bool SpellCheck { get => false; set { } }
        public bool SpellCheckIsSupported => false;
        /// <summary>
        /// The setter is ignored and the getter always gives Bezel, unlike Eto, which changes the
        /// text box's border.
        /// </summary>
        public BorderType Border { get => BorderType.Bezel; set { } }
    }
}
