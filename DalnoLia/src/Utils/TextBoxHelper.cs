/*
 * Adds a Placeholder attached property for WPF TextBox controls that draws hint text through an
 * adorner while the box is empty and visible. Setting the property hooks the box's Loaded and
 * TextChanged events. TryGetPlaceholderAdorner finds or creates the one PlaceholderAdorner in the
 * box's adorner layer. On each text change, the adorner is shown or hidden. OnRender reads the
 * property and draws it in the box's own font.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;

namespace DalnoLia.Utils
{
    public static class TextBoxHelper
    {
        #region Placeholder

        /// <summary>
        /// PlaceholderChanged runs on every change of this value, including the first set from
        /// XAML.
        /// </summary>
        public static readonly DependencyProperty PlaceholderProperty =
            DependencyProperty.RegisterAttached("Placeholder", typeof(string), typeof(TextBoxHelper),
                new FrameworkPropertyMetadata(null, PlaceholderChanged));

        public static string GetPlaceholder(DependencyObject obj) =>
            (string)obj.GetValue(PlaceholderProperty);

        public static void SetPlaceholder(DependencyObject obj, string value) =>
            obj.SetValue(PlaceholderProperty, value);

        #endregion //Placeholder

        #region Private 

        #region PlaceholderChanged

        private static void PlaceholderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not TextBox textBox)
                return;

            // Before load, the box may have no adorner layer yet, so creating the adorner waits
            // for Loaded.
            if (!textBox.IsLoaded)
            {
                textBox.Loaded -= TextBox_Loaded;
                textBox.Loaded += TextBox_Loaded;
            }

            // Removing the handler before adding it keeps it attached exactly once, even when the
            // placeholder is set many times.
            textBox.TextChanged -= TextBox_TextChanged;
            textBox.TextChanged += TextBox_TextChanged;

            // The call also creates the adorner when a layer exists; an existing adorner is
            // redrawn to show the new text.
            if (TryGetPlaceholderAdorner(textBox, out var adorner))
                adorner.InvalidateVisual();
        }

        private static void TextBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox textBox)
                return;

            // The handler detaches itself, so it runs only on the first load after being hooked.
            textBox.Loaded -= TextBox_Loaded;

            // The result is discarded; the call is made to create and add the adorner now that the
            // layer can exist.
            TryGetPlaceholderAdorner(textBox, out var _);
        }

        private static void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox textBox)
                return;
            if (!TryGetPlaceholderAdorner(textBox, out var adorner))
                return;
            // The placeholder shows only for an empty, visible box; any text or a hidden or
            // collapsed box hides it.
            if (textBox.Text.Length == 0 && textBox.Visibility == Visibility.Visible)
                adorner.Visibility = Visibility.Visible;
            else
                adorner.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Returns false only when no adorner layer exists. Otherwise it reuses the first
        /// PlaceholderAdorner on the box or adds a new one, so the box gets at most one.
        /// </summary>
        private static bool TryGetPlaceholderAdorner(TextBox textBox, out PlaceholderAdorner? adorner)
        {
            var layer = AdornerLayer.GetAdornerLayer(textBox);
            if (layer is null)
            {
                adorner = null;
                return false;
            }

            // Turning off hit testing on the whole layer, and on the adorner itself, lets mouse
            // clicks pass through to the text box.
            layer.IsHitTestVisible = false;
            adorner = layer.GetAdorners(textBox)?.OfType<PlaceholderAdorner>()
              .FirstOrDefault();
            if (adorner is null)
            {
                adorner = new PlaceholderAdorner(textBox)  {IsHitTestVisible = false};
                layer.Add(adorner);
            }

            return true;
        }

        #endregion PlaceholderChanged

        #region Adorner

        public class PlaceholderAdorner : Adorner
        {
            public PlaceholderAdorner(TextBox textBox) : base(textBox)
            {
            }

            protected override void OnRender(DrawingContext drawingContext)
            {
                var textBox = (TextBox)AdornedElement;
                var placeHolder = GetPlaceholder(textBox);
                if (string.IsNullOrEmpty(placeHolder))
                    return;
                // This repeats the visibility rule, since a redraw can happen without a text
                // change.
                if (textBox.Text.Length > 0 || textBox.Visibility != Visibility.Visible)
                    return;

                var formattedText = new FormattedText(
                    placeHolder,
                    CultureInfo.CurrentCulture,
                    textBox.FlowDirection,
                    new Typeface(textBox.FontFamily, textBox.FontStyle, textBox.FontWeight, textBox.FontStretch),
                    textBox.FontSize,
                    SystemColors.InactiveCaptionBrush,
                    VisualTreeHelper.GetDpi(textBox).PixelsPerDip);
                // Example: width 200 with padding 4 and 4 gives 192. The floor of 10 keeps a small
                // or unmeasured box at a positive limit.
                formattedText.MaxTextWidth = Math.Max(textBox.ActualWidth - textBox.Padding.Left - textBox.Padding.Right, 10);
                formattedText.MaxTextHeight = Math.Max(textBox.ActualHeight, 10);
                var point = new Point(textBox.Padding.Left, textBox.Padding.Top);
                // Any exception from the template lookup, transform or drawing is swallowed, so
                // that pass simply draws nothing.
                try
                {
                    if (textBox.Template.FindName("PART_ContentHost", textBox) is FrameworkElement contentHost)
                    {
                        var hostOffset = contentHost.TransformToAncestor(textBox).Transform(new Point(0, 0));
                        point.X += hostOffset.X;
                        // This centres the text vertically. Example: height 30, text height 16 and
                        // top padding 2 give Y = 2 + 7 = 9.
                        point.Y += (textBox.ActualHeight - formattedText.Height) / 2; //VerticalOffset
                        // Once the content host is found, its size replaces the whole box's size
                        // as the text limits.
                        formattedText.MaxTextWidth = Math.Max(contentHost.ActualWidth - textBox.Padding.Left, 10);
                        formattedText.MaxTextHeight = Math.Max(contentHost.ActualHeight, 10);
                    }

                    drawingContext.DrawText(formattedText, point);
                }
                catch
                {
                }
            }
        }

        #endregion Adorner

        #endregion Private
    }
}
