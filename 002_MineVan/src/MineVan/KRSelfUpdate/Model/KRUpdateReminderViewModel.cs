/*
 * Holds the update-notes text for the reminder dialog and notifies bound views through
 * PropertyChanged only when the text changes; setting the same string again raises no event.
 */
namespace MineVan.KRSelfUpdate.Model;

using System.ComponentModel;

internal class KRUpdateReminderViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    private string _updateContent;

    public string UpdateContent
    {
        get
        {
            return _updateContent;
        }
        set
        {
            if (_updateContent != value)
            {
                _updateContent = value;
                OnPropertyChanged(nameof(UpdateContent));
            }
        }
    }

    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
