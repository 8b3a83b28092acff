// Stand-in for Prism.Mvvm.BindableBase (Prism 8): the INotifyPropertyChanged base of the view models.
using System.ComponentModel;

namespace Prism.Mvvm
{
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
