/*
 * Base for view models: supplies the property-change event and a helper to raise it, and requires
 * each subtype to accept data through Update.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MineVan.KRComponentUpdate.KRModel
{
    abstract class KRViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public abstract void Update(KRModelData modelData);
    }
}
