/*
 * Attaches three behaviours to WPF text boxes through attached properties: a grey placeholder
 * hint, a character filter for each input kind, and automatic HH:MM formatting for times. Setting
 * Placeholder hooks the Loaded and change events, so UpdateWatermark adds or removes a
 * WatermarkAdorner on the box's adorner layer whenever the box turns empty or non-empty. Setting
 * Filter fixes casing and length, then hooks typed text, the space key and pasting, so Allowed can
 * reject characters of the wrong class. The time kind also rewrites the whole text after each
 * change, and one static flag stops that rewrite from re-entering itself.
 */
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace DradeTo.App.Services
{
    /// <summary>
    /// Attached-Property Input-Helfer wie auf der Web-Startseite
    /// (buchen.html): ICAO/Callsign ⇒ nur Buchstaben/Ziffern + GROSS+max,
    /// Flugnr ⇒ nur Ziffern, Time ⇒ HH:MM auto ab 3. Ziffer, Watermark im Feld
    /// (IsVisible-Binding).
    /// </summary>
    public static class InputHelper
    {
        /// <summary>
        /// Registered with a change callback, so the first set, from XAML or from code, is what
        /// wires the event handlers; the null default means no hint.
        /// </summary>
        public static readonly DependencyProperty PlaceholderProperty =
            DependencyProperty.RegisterAttached("Placeholder", typeof(string), typeof(InputHelper),
                new PropertyMetadata(null, OnPlaceholderChanged));

        public static string GetPlaceholder(DependencyObject d) => (string)d.GetValue(PlaceholderProperty);
        public static void SetPlaceholder(DependencyObject d, string v) => d.SetValue(PlaceholderProperty, v);

        private static void OnPlaceholderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TextBox tb)
            {
                // Each handler is removed before it is added, so setting the placeholder again on
                // the same control still leaves one subscription.
                tb.Loaded -= TbLoaded; tb.Loaded += TbLoaded;
                tb.TextChanged -= TbChanged; tb.TextChanged += TbChanged;
                // If the box is already loaded, Loaded will not fire again, so the watermark is
                // drawn here at once.
                // An adorner showing the old hint is removed first, so the new text is drawn.
                if (tb.IsLoaded) { UpdateWatermark(tb, false); UpdateWatermark(tb, string.IsNullOrEmpty(tb.Text)); }
            }
            else if (d is PasswordBox pb)
            {
                // Unlike the text box branch, nothing is drawn at once here; the hint appears on
                // the next Loaded or PasswordChanged.
                pb.Loaded -= PbLoaded; pb.Loaded += PbLoaded;
                pb.PasswordChanged -= PbChanged; pb.PasswordChanged += PbChanged;
            }
        }

        /// <summary>
        /// Only empty text shows the hint; one character, even a space, hides it.
        /// </summary>
        private static void TbLoaded(object s, RoutedEventArgs e) => UpdateWatermark((TextBox)s, string.IsNullOrEmpty(((TextBox)s).Text));
        private static void TbChanged(object s, TextChangedEventArgs e) => UpdateWatermark((TextBox)s, string.IsNullOrEmpty(((TextBox)s).Text));
        /// <summary>
        /// The password length is used because a PasswordBox exposes no Text.
        /// </summary>
        private static void PbLoaded(object s, RoutedEventArgs e) => UpdateWatermark((PasswordBox)s, ((PasswordBox)s).Password.Length == 0);
        private static void PbChanged(object s, RoutedEventArgs e) => UpdateWatermark((PasswordBox)s, ((PasswordBox)s).Password.Length == 0);

        /// <summary>
        /// Keeps at most one WatermarkAdorner per element: showing adds one only if none is found,
        /// and hiding removes the one found.
        /// </summary>
        private static void UpdateWatermark(UIElement el, bool show)
        {
            var layer = AdornerLayer.GetAdornerLayer(el);
            // The layer is null while no adorner decorator lies above the element, for example
            // before it is in a visual tree; the Loaded handler calls again later.
            if (layer == null) return;
            WatermarkAdorner? existing = null;
            var adorners = layer.GetAdorners(el);
            // Only the first WatermarkAdorner counts, and other adorners on the element are left
            // alone.
            if (adorners != null) foreach (var a in adorners) { if (a is WatermarkAdorner wa) { existing = wa; break; } }
            if (show)
            {
                if (existing == null)
                {
                    var placeholder = GetPlaceholder(el);
                    // When the placeholder is cleared, OnPlaceholderChanged has just removed the
                    // old adorner, and nothing new is added here.
                    if (string.IsNullOrEmpty(placeholder)) return;
                    // Multi-line boxes get the hint at the top, and single-line ones get it
                    // centred vertically.
                    var top = el is TextBox tbx && tbx.AcceptsReturn;
                    layer.Add(new WatermarkAdorner(el, placeholder, top));
                }
            }
            else if (existing != null) layer.Remove(existing);
        }

        /// <summary>
        /// Any change of Filter wires the input handlers, even to null; a null or empty kind then
        /// lets every character through.
        /// </summary>
        public static readonly DependencyProperty FilterProperty =
            DependencyProperty.RegisterAttached("Filter", typeof(string), typeof(InputHelper),
                new PropertyMetadata(null, OnFilterChanged));

        public static string GetFilter(DependencyObject d) => (string)d.GetValue(FilterProperty);
        public static void SetFilter(DependencyObject d, string v) => d.SetValue(FilterProperty, v);

        private static void OnFilterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not TextBox tb) return;
            // Ohne Filter (Suche) kein UPPER — erlaubt mixed-case ICAO/Flugnr-Suche.
            var v = e.NewValue as string;
            // Each kind sets upper-case display and a maximum length: icao gives four upper-case
            // characters, vid seven, and time five to fit HH:MM. Kinds with no case here, such as
            // digits or decimal, keep the box's own settings and are only filtered.
            switch (v?.ToLowerInvariant())
            {
                case "icao": tb.CharacterCasing = CharacterCasing.Upper; tb.MaxLength = 4; break;
                case "actype": tb.CharacterCasing = CharacterCasing.Upper; tb.MaxLength = 4; break;
            case "alnum": tb.CharacterCasing = CharacterCasing.Upper; break;
                case "callsign": tb.CharacterCasing = CharacterCasing.Upper; tb.MaxLength = 4; break;
                case "flightno": tb.MaxLength = 4; break;
                case "vid": tb.MaxLength = 7; break;
                case "time": tb.MaxLength = 5; tb.TextChanged -= OnTimeChanged; tb.TextChanged += OnTimeChanged; break;
                case "letters": tb.CharacterCasing = CharacterCasing.Upper; break;
            }
            // Removing before adding keeps a single subscription when the filter is set more than
            // once.
            tb.PreviewTextInput -= OnPreviewText; tb.PreviewTextInput += OnPreviewText;
            tb.PreviewKeyDown -= OnKeyDown; tb.PreviewKeyDown += OnKeyDown;
            DataObject.RemovePastingHandler(tb, OnPaste); DataObject.AddPastingHandler(tb, OnPaste);
        }

        /// <summary>
        /// Checks every character against the class for its kind and returns false at the first
        /// mismatch; empty text and unknown kinds pass.
        /// </summary>
        private static bool Allowed(string kind, string text)
        {
            foreach (var c in text) // KEIN char.ToUpper (Türkisch-I etc. locale-abhängig)
            {
                // char.IsLetter and IsDigit accept letters and digits of any script, not only
                // ASCII; decimal accepts any number of dots and commas.
                bool ok = kind switch
                {
                    "icao" => char.IsLetter(c),
                    "letters" => char.IsLetter(c),
                    "callsign" => char.IsLetterOrDigit(c),
                    "actype" => char.IsLetterOrDigit(c),
                    "alnum" => char.IsLetterOrDigit(c),
                    "time" => char.IsDigit(c),      // Doppelpunkt kommt von OnTimeChanged
                    "flightno" => char.IsDigit(c),
                    "digits" => char.IsDigit(c),
                    "vid" => char.IsDigit(c),
                    "decimal" => char.IsDigit(c) || c == '.' || c == ',',
                    _ => true,
                };
                if (!ok) return false;
            }
            return true;
        }

        // Time ⇒ HH:MM auto ab 3. Ziffer (Web)
        private static bool _timeReformatting;
        /// <summary>
        /// Rebuilds the text from its digits alone: at most four are kept, and a colon goes after
        /// the first two once a third exists. For example, 0930 becomes 09:30, 093 becomes 09:3,
        /// and a pasted 12:345 gives 12:34.
        /// </summary>
        private static void OnTimeChanged(object sender, TextChangedEventArgs e)
        {
            // Setting Text below raises TextChanged again at once; this static flag stops that
            // nested call, and it is shared by every time box.
            if (_timeReformatting) return;
            var tb = (TextBox)sender;
            var digits = new string(tb.Text.Where(char.IsDigit).ToArray());
            if (digits.Length > 4) digits = digits.Substring(0, 4);
            var formatted = digits.Length <= 2 ? digits : digits.Substring(0, 2) + ":" + digits.Substring(2);
            // Returning when the text is unchanged avoids a second assignment and leaves the caret
            // where the user put it.
            if (formatted == tb.Text) return;
            _timeReformatting = true;
            // The caret goes to the end because the whole text was replaced.
            tb.Text = formatted; tb.CaretIndex = formatted.Length;
            _timeReformatting = false;
        }

        private static void OnPreviewText(object sender, TextCompositionEventArgs e)
        {
            var kind = GetFilter((DependencyObject)sender);
            // Marking the event handled drops the typed characters before they reach the box.
            if (!string.IsNullOrEmpty(kind) && !Allowed(kind, e.Text)) e.Handled = true;
        }

        // Leertaste erzeugt in der TextBox KEIN PreviewTextInput → hier blocken
        private static void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Space) return;
            var kind = GetFilter((DependencyObject)sender);
            // Space is blocked for every non-empty kind except decimal, including kinds that
            // Allowed would otherwise pass.
            if (!string.IsNullOrEmpty(kind) && kind != "decimal") e.Handled = true;
        }

        /// <summary>
        /// A pasted string must pass Allowed as a whole; one wrong character cancels the entire
        /// paste rather than stripping that character.
        /// </summary>
        private static void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            if (sender is not TextBox tb) return;
            var kind = GetFilter(tb);
            if (string.IsNullOrEmpty(kind)) return;
            // nicht-Text-Einfügung blockieren statt (null)-Crash in Allowed
            if (e.DataObject.GetDataPresent(System.Windows.DataFormats.Text))
            {
                var text = (string)e.DataObject.GetData(System.Windows.DataFormats.Text);
                if (!Allowed(kind, text)) e.CancelCommand();
            }
            else e.CancelCommand();
        }
    }

    /// <summary>Watermark-Adorner: grauer Hinweistext im Feld.</summary>
    internal sealed class WatermarkAdorner : Adorner
    {
        /// <summary>
        /// The single visual child, which draws the hint.
        /// </summary>
        private readonly TextBlock _text;

        public WatermarkAdorner(UIElement adorned, string hint, bool top) : base(adorned)
        {
            // Hit testing is off, so clicks and focus go through to the box beneath.
            IsHitTestVisible = false;
            // rein visuell → echter Binding an IsVisible statt Loaded/Unloaded-Kopplung
            // (würde sonst auf Re-Parent feuern und wegfaden)
            SetBinding(VisibilityProperty, new System.Windows.Data.Binding("IsVisible")
            { Source = adorned, Converter = new System.Windows.Controls.BooleanToVisibilityConverter() });
            // Uses the application's Brush.TextSecondary resource when it is found, and grey
            // otherwise, for example when no Application is running.
            var dim = (System.Windows.Application.Current?.TryFindResource("Brush.TextSecondary") as System.Windows.Media.Brush) ?? System.Windows.Media.Brushes.Gray;
            _text = new TextBlock
            {
                Text = hint,
                Foreground = dim,
                Opacity = 0.65,
                FontSize = 14,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI"),
                VerticalAlignment = top ? VerticalAlignment.Top : VerticalAlignment.Center,
                Margin = new Thickness(14, top ? 9 : 0, 12, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // Registering the TextBlock as a visual child, together with the overrides below, is
            // what lets WPF lay it out and render it.
            AddVisualChild(_text);
        }

        protected override int VisualChildrenCount => 1;
        /// <summary>
        /// The index is ignored because there is exactly one child.
        /// </summary>
        protected override Visual GetVisualChild(int index) => _text;

        protected override System.Windows.Size MeasureOverride(System.Windows.Size constraint)
        {
            // The hint is measured against the adorned element's rendered size, and the adorner
            // takes that size, so it covers the whole box; character trimming adds an ellipsis
            // when the hint is too wide.
            _text.Measure(AdornedElement.RenderSize);
            return AdornedElement.RenderSize;
        }

        protected override System.Windows.Size ArrangeOverride(System.Windows.Size finalSize)
        {
            _text.Arrange(new System.Windows.Rect(finalSize));
            return finalSize;
        }
    }
}
