// DarkTheme.cs — applies a dark theme to a WPF window by walking its visual tree and coloring
// each control directly.

using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Markup;

namespace ScanAlignRhino.UI
{
    /// <summary>
    /// The brushes and the button template are static, so every window styled here shares them. All
    /// fields are initialized once, in textual order, on first use of the class. A failure to parse
    /// the template's XAML would therefore surface as a TypeInitializationException on any member
    /// access.
    /// </summary>
    internal static class DarkTheme
    {
        /// <summary>
        /// Each brush is frozen, so the same instance can be assigned to controls in any window. It
        /// cannot be modified later, so changing a colour means changing these arguments.
        /// </summary>
        public static readonly SolidColorBrush BgWindow = Freeze(0x1E, 0x1E, 0x1E);
        public static readonly SolidColorBrush BgField = Freeze(0x2A, 0x2A, 0x2A);
        public static readonly SolidColorBrush BorderCol = Freeze(0x3C, 0x3C, 0x3C);
        public static readonly SolidColorBrush TextMain = Freeze(0xD4, 0xD4, 0xD4);
        public static readonly SolidColorBrush TextDim = Freeze(0x8A, 0x8A, 0x8A);
        public static readonly SolidColorBrush Accent = Freeze(0x2E, 0xA0, 0x43);

        /// <summary>
        /// Sets the window background first, then recurses from the window itself. Only elements
        /// already in the visual tree are reached, so controls whose templates have not been
        /// applied yet, as before the window loads, are left unstyled.
        /// </summary>
        public static void ApplyTo(Window window)
        {
            window.Background = BgWindow;
            Walk(window);
        }

        // Styles a rich text editor explicitly, including its document blocks.
        public static void StyleRichTextBox(RichTextBox rtb)
        {
            rtb.Background = BgField;
            rtb.Foreground = TextMain;
            rtb.BorderBrush = BorderCol;
            rtb.CaretBrush = TextMain;
            if (rtb.Document != null)
            {
                // The document background is made transparent so the field brush set on the
                // control shows behind the text.
                rtb.Document.Background = Brushes.Transparent;
                rtb.Document.Foreground = TextMain;
                // Only top-level blocks get a local Foreground, which replaces any colour they set
                // themselves. Nested blocks and inlines inherit it unless they carry their own.
                foreach (Block block in rtb.Document.Blocks)
                    block.Foreground = TextMain;
            }
        }

        // Button template that reads Background/Foreground/BorderBrush/Padding from the control's
        // own properties, with hover, pressed and disabled states. The disabled text colour is set
        // on the border, whose content inherits it, because the button's local Foreground outranks
        // a trigger on the button itself.
        private static readonly ControlTemplate ButtonTemplate = (ControlTemplate)XamlReader.Parse(@"
<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                  xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
                  TargetType='Button'>
  <Border x:Name='bd' Background='{TemplateBinding Background}'
          BorderBrush='{TemplateBinding BorderBrush}'
          BorderThickness='{TemplateBinding BorderThickness}'>
    <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'
                      Margin='{TemplateBinding Padding}'/>
  </Border>
  <ControlTemplate.Triggers>
    <Trigger Property='IsMouseOver' Value='True'>
      <Setter TargetName='bd' Property='Background' Value='#3a3a3a'/>
    </Trigger>
    <Trigger Property='IsPressed' Value='True'>
      <Setter TargetName='bd' Property='Background' Value='#2ea043'/>
    </Trigger>
    <Trigger Property='IsEnabled' Value='False'>
      <Setter TargetName='bd' Property='Background' Value='#232323'/>
      <Setter TargetName='bd' Property='TextElement.Foreground' Value='#6a6a6a'/>
    </Trigger>
  </ControlTemplate.Triggers>
</ControlTemplate>");
        private static SolidColorBrush Freeze(byte r, byte g, byte b)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        private static void Walk(DependencyObject d)
        {
            // Branch order matters: RichTextBox and TextBox both derive from TextBoxBase, so they
            // are tested first to get caret and document styling. The TextBoxBase branch only
            // catches other derived types, and at most one branch applies per element.
            if (d is RichTextBox styledRtb)
            {
                StyleRichTextBox(styledRtb);
            }
            else if (d is TextBox tb)
            {
                tb.Background = BgField;
                tb.Foreground = TextMain;
                tb.CaretBrush = TextMain;
                tb.BorderBrush = BorderCol;
            }
            else if (d is System.Windows.Controls.Primitives.TextBoxBase tbb)
            {
                tbb.Background = BgField;
                tbb.Foreground = TextMain;
                tbb.BorderBrush = BorderCol;
            }
            else if (d is Button b)
            {
                // Every button shares the same parsed template. Its triggers are listed so that
                // pressed overrides hover and disabled overrides both, because the later trigger
                // wins when several are true.
                b.Template = ButtonTemplate;
                b.Background = BgField;
                b.Foreground = TextMain;
                b.BorderBrush = BorderCol;
                // The template binds BorderThickness and Padding, so these values give a one-unit
                // border and inset the content by 8 horizontally and 5 vertically.
                b.BorderThickness = new Thickness(1);
                b.Padding = new Thickness(8, 5, 8, 5);
            }
            else if (d is Label label)
            {
                // Labels and TextBlocks only get a text colour, and their background stays
                // whatever the parent shows.
                label.Foreground = TextMain;
            }
            else if (d is TextBlock textBlock)
            {
                textBlock.Foreground = TextMain;
            }
            else if (d is Expander ex)
            {
                // Expanders and GroupBoxes take the window background rather than the field one.
                // Their headers and content are styled by the recursion below.
                ex.Background = BgWindow;
                ex.Foreground = TextMain;
                ex.BorderBrush = BorderCol;
            }
            else if (d is GroupBox gb)
            {
                gb.Background = BgWindow;
                gb.Foreground = TextMain;
                gb.BorderBrush = BorderCol;
            }

            // Walk children via the visual tree.
            int n = VisualTreeHelper.GetChildrenCount(d);
            // Recursion runs after the element itself is styled and descends into every visual
            // child, including template parts. Controls nested in panels, group boxes and
            // expanders are therefore styled as well.
            for (int i = 0; i < n; i++)
                Walk(VisualTreeHelper.GetChild(d, i));
        }
    }
}
