/*
 * Base for bindable view models: subclasses raise PropertyChanged by property name and implement
 * Update to apply a KRModelData snapshot.
 */
using System.ComponentModel;

namespace MineVanUpdater.KRModel
{
    internal abstract class KRViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public abstract void Update(KRModelData modelData);
    }
}
