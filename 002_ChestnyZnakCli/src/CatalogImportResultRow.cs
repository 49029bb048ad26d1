/*
 * Holds the state of one catalog import item and raises PropertyChanged so bound views refresh.
 * Status is the source for the derived flags (ok, error, attention, moderation outstanding,
 * retry), so setting it also raises the flag names from Literals. StatusLookupError overrides what
 * Result returns and adds to the attention flag, so setting it raises Result and attention too.
 * Number and GoodName raise no notification.
 */
using System;
using System.ComponentModel;

namespace ChestnyZnakCli
{
    public sealed class CatalogImportResultRow : INotifyPropertyChanged
    {
        private bool _signed;
        private string _status = Literals.Blank();
        private string _result = Literals.Blank();
        private string _feedId = Literals.Blank();
        private string _gtin = Literals.Blank();
        private string _statusLookupError = Literals.Blank();

        public event PropertyChangedEventHandler PropertyChanged;

        public int Number { get; set; }

        public string Gtin
        {
            get { return _gtin; }
            set
            {
                _gtin = value;
                OnPropertyChanged(Literals.GtinPropertyName());
            }
        }

        public string Status
        {
            get { return _status; }
            set
            {
                _status = value;
                OnPropertyChanged(Literals.StatusPropertyName());
                // The derived flags have no setters, so the flag names are raised here, after
                // Status changes.
                OnPropertyChanged(Literals.OkFlagPropertyName());
                OnPropertyChanged(Literals.ErrorFlagPropertyName());
                OnPropertyChanged(Literals.AttentionFlagPropertyName());
            }
        }

        public string FeedId
        {
            get { return _feedId; }
            set
            {
                _feedId = value;
                OnPropertyChanged(Literals.FeedIdPropertyName());
            }
        }

        public string Result
        {
            // A non-empty lookup error hides the stored result without clearing it: with a lookup
            // error "timeout" and a stored result "done", Result returns "timeout". Once the error
            // is blanked, it returns "done" again.
            get { return StatusLookupError.Length > 0 ? StatusLookupError : _result; }
            set
            {
                _result = value;
                OnPropertyChanged(Literals.ResultPropertyName());
            }
        }

        public bool IsOk
        {
            // Ordinal prefix match, so any status that begins with the ok prefix counts as ok.
            // IsError below needs exact equality with the error status.
            get { return _status.StartsWith(Literals.OkStatusPrefix(), StringComparison.Ordinal); }
        }

        public bool IsError
        {
            get { return _status == Literals.ErrorStatus(); }
        }

        internal bool RequestModeration { get; set; }

        internal bool WaitForGtin { get; set; }

        internal bool ModerationOutstanding
        {
            get
            {
                string status = Status;
                // Both the moderation status and the pending moderation status count as
                // outstanding.
                return status == Literals.ModerationStatus() || status == Literals.ModerationPendingStatus();
            }
        }

        internal bool CanRetry
        {
            // Errors and either moderation status can be retried. An item with only a status
            // lookup error cannot.
            get { return IsError || ModerationOutstanding; }
        }

        internal string StatusLookupError
        {
            get { return _statusLookupError; }
            set
            {
                _statusLookupError = value;
                // Result's getter reads the lookup error, so Result is raised here as well as
                // attention.
                OnPropertyChanged(Literals.ResultPropertyName());
                OnPropertyChanged(Literals.AttentionFlagPropertyName());
            }
        }

        public bool NeedsAttention
        {
            // Unlike ModerationOutstanding, this counts only the plain moderation status, not the
            // pending one, and it also counts any lookup error.
            get { return IsError || Status == Literals.ModerationStatus() || StatusLookupError.Length > 0; }
        }

        public bool Signed
        {
            get { return _signed; }
            set
            {
                _signed = value;
                OnPropertyChanged(Literals.SignedPropertyName());
            }
        }

        public string GoodName { get; set; } = Literals.Blank();

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
