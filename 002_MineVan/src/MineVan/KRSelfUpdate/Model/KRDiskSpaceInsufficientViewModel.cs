/*
 * Exposes two human-readable disk-space strings to a bound view and raises PropertyChanged only
 * when a value actually changes. Callers pass raw byte counts to the Set methods, which format
 * them with KRByteUtils.ByteConvert and assign through the properties so that the notification
 * fires.
 */
using System.ComponentModel;
using KRSharedUtils;

namespace MineVan.KRSelfUpdate.Model
{
    internal class KRDiskSpaceInsufficientViewModel : INotifyPropertyChanged
    {
        private string _diskAvailableSpaceStr;
        private string _requiredDiskSpaceStr;

        public string DiskAvailableSpace
        {
            get
            {
                return _diskAvailableSpaceStr;
            }
            set
            {
                // An equal string raises no notification, so setting the same byte count twice
                // does not refresh the view.
                if (_diskAvailableSpaceStr != value)
                {
                    _diskAvailableSpaceStr = value;
                    OnPropertyChanged(nameof(DiskAvailableSpace));
                }
            }
        }

        public string RequiredDiskSpace
        {
            get
            {
                return _requiredDiskSpaceStr;
            }
            set
            {
                if (_requiredDiskSpaceStr != value)
                {
                    _requiredDiskSpaceStr = value;
                    OnPropertyChanged(nameof(RequiredDiskSpace));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void SetDiskAvailableSpace(long diskAvailableSpace)
        {
            DiskAvailableSpace = KRByteUtils.ByteConvert(diskAvailableSpace);
        }

        public void SetRequiredDiskSpace(long requiredDiskSpace)
        {
            RequiredDiskSpace = KRByteUtils.ByteConvert(requiredDiskSpace);
        }

        protected void OnPropertyChanged(string propertyName)
        {
            // Nothing happens when no handler is subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
