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
        /// True when the next digit typed into tbHours starts a new two-digit value; reset on
        /// lost focus.
        /// </summary>
        private bool _FirstHoursDigit = true;
        private bool _FirstMinutesDigit = true;

        public TimeBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Typing is taken over entirely: every digit is Handled and written by hand. First digit
        /// replaces the text, second appends and clamps, e.g. "3" then "7" gives 37, stored as 23,
        /// then focus moves to tbMinutes.
        /// </summary>
        private void tbHours_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects any input holding a non-digit, so the later Int32.Parse sees only digits.
            Regex regex = new Regex("[^0-9]+");
            if (regex.IsMatch(e.Text))
            {
                e.Handled = true;
                return;
            }

            if (_FirstHoursDigit)
            {
                _FirstHoursDigit = false;
                tbHours.Text = e.Text;
                e.Handled = true;
            }
            else
            {
                // A space skips PreviewTextInput and reaches the box, so it is dropped before the
                // digit is appended and parsed.
                tbHours.Text = tbHours.Text.Trim();
                tbHours.Text += e.Text;
                _FirstHoursDigit = true;
                if (Int32.Parse(tbHours.Text) > 23)
                {
                    tbHours.Text = "23";
                }
                e.Handled = true;
                tbMinutes.Focus();
            }
        }

        /// <summary>
        /// Same two-digit scheme as the hours box with a 59 cap, but focus stays here after the
        /// second digit.
        /// </summary>
        private void tbMinutes_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");
            if (regex.IsMatch(e.Text))
            {
                e.Handled = true;
                return;
            }

            if (_FirstMinutesDigit)
            {
                _FirstMinutesDigit = false;
                tbMinutes.Text = e.Text;
                e.Handled = true;
            }
            else
            {
                tbMinutes.Text = tbMinutes.Text.Trim();
                tbMinutes.Text += e.Text;
                _FirstMinutesDigit = true;
                if (Int32.Parse(tbMinutes.Text) > 59)
                {
                    tbMinutes.Text = "59";
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Without minutes focus the step goes to tbHours, so clicking a button that takes focus
        /// off tbMinutes sends the step to the hours.
        /// </summary>
        private void btnUp_Click(object sender, RoutedEventArgs e)
        {
            if (tbMinutes.IsFocused)
            {
                try
                {
                    int minutes = Int32.Parse(tbMinutes.Text);
                    minutes += 1;
                    // Wraps 59 → 0; hours wrap 23 → 0 below.
                    if (minutes > 59)
                    {
                        minutes = 0;
                    }
                    tbMinutes.Text = minutes.ToString();
                }
                catch
                {
                    // Text Parse cannot read, such as empty, resets to "00".
                    tbMinutes.Text = "00";
                }
            }
            else
            {
                try
                {
                    int hours = Int32.Parse(tbHours.Text);
                    hours += 1;
                    if (hours > 23)
                    {
                        hours = 0;
                    }
                    tbHours.Text = hours.ToString();
                }
                catch
                {
                    tbHours.Text = "00";
                }
            }
        }

        /// <summary>
        /// Down step mirrors the up one: 0 wraps to 59 for minutes and 23 for hours.
        /// </summary>
        private void btnDown_Click(object sender, RoutedEventArgs e)
        {
            if (tbMinutes.IsFocused)
            {
                try
                {
                    int minutes = Int32.Parse(tbMinutes.Text);
                    minutes -= 1;
                    if (minutes < 0)
                    {
                        minutes = 59;
                    }
                    tbMinutes.Text = minutes.ToString();
                }
                catch
                {
                    tbMinutes.Text = "00";
                }
            }
            else
            {
                try
                {
                    int hours = Int32.Parse(tbHours.Text);
                    hours -= 1;
                    if (hours < 0)
                    {
                        hours = 23;
                    }
                    tbHours.Text = hours.ToString();
                }
                catch
                {
                    tbHours.Text = "00";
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
        private void tbHours_LostFocus(object sender, RoutedEventArgs e)
        {
            _FirstHoursDigit = true;
            if (tbHours.Text.Length == 0) tbHours.Text = "00";
            if (tbHours.Text.Length == 1) tbHours.Text = "0" + tbHours.Text;
        }

        private void tbMinutes_LostFocus(object sender, RoutedEventArgs e)
        {
            _FirstMinutesDigit = true;
            if (tbMinutes.Text.Length == 0) tbMinutes.Text = "00";
            if (tbMinutes.Text.Length == 1) tbMinutes.Text = "0" + tbMinutes.Text;
        }
    }
}
