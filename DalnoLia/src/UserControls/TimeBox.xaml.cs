using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;

namespace DalnoLia.UserControls
{
    /// <summary>
    /// Interaction logic for TimeBox.xaml
    /// </summary>
    public partial class TimeBox : UserControl
    {
        /// <summary>
        /// True when the next digit typed into tbMinutes starts a new two-digit value; reset on
        /// lost focus.
        /// </summary>
        private bool _FirstNumber = true;
        private bool _FirstNumber2 = true;

        public TimeBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Typing is taken over entirely: every digit is Handled and written by hand. First digit
        /// replaces the text, second appends and clamps, e.g. "3" then "7" gives 37, stored as 23,
        /// then focus moves to tbSeconds.
        /// </summary>
        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects any input holding a non-digit, so the later Int32.Parse sees only digits.
            Regex regex = new Regex("[^0-9]+");
            if (regex.IsMatch(e.Text))
            {
                e.Handled = true;
                return;
            }

            if (_FirstNumber == true)
            {
                _FirstNumber = false;
                tbMinutes.Text = e.Text;
                e.Handled = true;
            }
            else
            {
                // A space skips PreviewTextInput and reaches the box, so it is dropped before the
                // digit is appended and parsed.
                tbMinutes.Text = tbMinutes.Text.Trim();
                tbMinutes.Text += e.Text;
                _FirstNumber = true;
                if (Int32.Parse(tbMinutes.Text) > 23)
                {
                    tbMinutes.Text = "23";
                }
                e.Handled = true;
                tbSeconds.Focus();
            }
        }

        /// <summary>
        /// Same two-digit scheme as the hours box with a 59 cap, but focus stays here after the
        /// second digit.
        /// </summary>
        private void TextBox_PreviewTextInput_1(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");
            if (regex.IsMatch(e.Text))
            {
                e.Handled = true;
                return;
            }

            if (_FirstNumber2 == true)
            {
                _FirstNumber2 = false;
                tbSeconds.Text = e.Text;
                e.Handled = true;
            }
            else
            {
                tbSeconds.Text = tbSeconds.Text.Trim();
                tbSeconds.Text += e.Text;
                _FirstNumber2 = true;
                if (Int32.Parse(tbSeconds.Text) > 59)
                {
                    tbSeconds.Text = "59";
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Without seconds focus the step goes to tbMinutes, so clicking a button that takes focus
        /// off tbSeconds sends the step to the hours.
        /// </summary>
        private void RepeatButton_Click(object sender, RoutedEventArgs e)
        {
            if (tbSeconds.IsFocused)
            {
                try
                {
                    int i = Int32.Parse(tbSeconds.Text);
                    i += 1;
                    // Wraps 59 → 0; hours wrap 23 → 0 below.
                    if (i > 59)
                    {
                        i = 0;
                    }
                    tbSeconds.Text = i.ToString();
                }
                catch
                {
                    // Text Parse cannot read, such as empty, resets to "00".
                    tbSeconds.Text = "00";
                }
            }
            else
            {
                try
                {
                    int i = Int32.Parse(tbMinutes.Text);
                    i += 1;
                    if (i > 23)
                    {
                        i = 0;
                    }
                    tbMinutes.Text = i.ToString();
                }
                catch
                {
                    tbMinutes.Text = "00";
                }
            }
        }

        /// <summary>
        /// Down step mirrors the up one: 0 wraps to 59 for seconds and 23 for hours.
        /// </summary>
        private void RepeatButton_Click_1(object sender, RoutedEventArgs e)
        {
            if (tbSeconds.IsFocused)
            {
                try
                {
                    int i = Int32.Parse(tbSeconds.Text);
                    i -= 1;
                    if (i < 0)
                    {
                        i = 59;
                    }
                    tbSeconds.Text = i.ToString();
                }
                catch
                {
                    tbSeconds.Text = "00";
                }
            }
            else
            {
                try
                {
                    int i = Int32.Parse(tbMinutes.Text);
                    i -= 1;
                    if (i < 0)
                    {
                        i = 23;
                    }
                    tbMinutes.Text = i.ToString();
                }
                catch
                {
                    tbMinutes.Text = "00";
                }
            }
        }

        /// <summary>
        /// Blocks clipboard commands, since pasted text would skip the digit filter in
        /// PreviewTextInput.
        /// </summary>
        private void TextBox_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Command == ApplicationCommands.Copy
                || e.Command == ApplicationCommands.Cut
                || e.Command == ApplicationCommands.Paste)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Pads to two digits: empty gives "00", "7" gives "07"; re-arms the first-digit state for
        /// the next visit.
        /// </summary>
        private void tbMinutes_LostFocus(object sender, RoutedEventArgs e)
        {
            _FirstNumber = true;
            if (tbMinutes.Text.Length == 0) tbMinutes.Text = "00";
            if (tbMinutes.Text.Length == 1) tbMinutes.Text = "0" + tbMinutes.Text;
        }

        private void tbSeconds_LostFocus(object sender, RoutedEventArgs e)
        {
            _FirstNumber2 = true;
            if (tbSeconds.Text.Length == 0) tbSeconds.Text = "00";
            if (tbSeconds.Text.Length == 1) tbSeconds.Text = "0" + tbSeconds.Text;
        }
    }
}
