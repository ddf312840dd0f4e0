/*
 * Wraps a share record for data binding and raises change notifications for it and for two derived
 * flags. The model subscribes to its own PropertyChanged event, so setting Share also signals
 * IsSender and setting IsDeleting also signals IsDeletEnabled.
 */
using System;
using System.ComponentModel;
using SpacesLib;
using SpacesLib.Models;

namespace Express.Models
{
    public class ShareModel : NotifyPropertyChanged
    {
        private ShareResponse.Share _share;
        private bool _isDeleting;

        public ShareModel()
        {
            PropertyChanged += HandlePropertyChanged;
        }

        public ShareResponse.Share Share
        {
            get => _share;
            set
            {
                // Notification is raised on every assignment, even when the same share is assigned
                // again.
                _share = value;
                OnPropertyChanged("Share");
            }
        }

        public bool IsSender
        {
            get
            {
                // A missing sender or missing configured email yields false rather than a match
                // between two empty values.
                if (String.IsNullOrEmpty(Share?.From) || String.IsNullOrEmpty(Properties.Settings.Default.Email))
                    return false;
                return String.Compare(Share.From, Properties.Settings.Default.Email, true) ==0;
            }
        }

        public bool IsDeleting
        {
            get => _isDeleting;
            set => SetField(ref _isDeleting, value, "IsDeleting");
        }

        public bool IsDeletEnabled => !IsDeleting;

        private void HandlePropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "Share")
            {
                OnPropertyChanged("IsSender");
                return;
            }

            if (args.PropertyName == "IsDeleting")
            {
                OnPropertyChanged("IsDeletEnabled");
            }
        }
    }
}
