/*
 * Single shared object that tracks which option pages have input errors and publishes HasErrors
 * and HasNoErrors for bindings. Pages report by index through IncrementErrors and DecrementErrors;
 * each call updates that index's count, then rescans every count to recompute the flag.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DalnoLia.Settings
{
    public class ErrorsInOptions : INotifyPropertyChanged
    {
        /// <summary>
        /// Created once, and the private constructor blocks other instances, so every binding sees
        /// the same flags.
        /// </summary>
        private static readonly ErrorsInOptions instance = new ErrorsInOptions();

        private ErrorsInOptions() { }

        public static ErrorsInOptions Instance
        {
            get
            {
                return instance;
            }
        }

        public static int nCurrentOption = 0;

        private bool _hasErrors;
        
        /// <summary>
        /// Notifies both properties on every set, even an unchanged one, since HasNoErrors is
        /// derived from the same field.
        /// </summary>
        public bool HasErrors
        {
            get => _hasErrors;
            set
            {
                _hasErrors = value;
                OnPropertyChanged(nameof(HasErrors));
                OnPropertyChanged(nameof(HasNoErrors));
            }
        }

        public bool HasNoErrors
        {
            get => !_hasErrors;
        }

        /// <summary>
        /// Maps an option index to its error count; absent indexes count as zero.
        /// </summary>
        private ConcurrentDictionary<int, int> errorCountByOption = new ConcurrentDictionary<int, int>();

        public void IncrementErrors(int nOptionIndex)
        {
            // A count only moves from 0 to 1: two increments for option 3 leave it at 1, and one
            // decrement clears it.
            if (errorCountByOption.GetOrAdd(nOptionIndex, 0) == 0)
            {
                errorCountByOption[nOptionIndex]++;
            }

            // Check all options and set HasErrors according
            bool bFound = false;
            foreach (var pair in errorCountByOption)
            {
                if (pair.Value > 0)
                {
                    this.HasErrors = true;
                    bFound = true;
                    break;
                }
            }

            if (bFound == false)
            {
                this.HasErrors = false;
            }
        }

        public void DecrementErrors(int nOptionIndex)
        {
            // Only decrements above zero, so an unmatched decrement just adds the index at 0.
            if (errorCountByOption.GetOrAdd(nOptionIndex, 0) > 0)
            {
                errorCountByOption[nOptionIndex]--;
            }

            // Check all options and set HasErrors according
            bool bFound = false;
            foreach (var pair in errorCountByOption)
            {
                if (pair.Value > 0)
                {
                    this.HasErrors = true;
                    bFound = true;
                    break;
                }
            }

            if (bFound == false)
            {
                this.HasErrors = false;
            }
        }

        public void ResetErrors()
        {
           errorCountByOption.Clear();
            this.HasErrors = false;
            nCurrentOption = 0;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            // here property changed triggers
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
