/*
 * View model contract exposing a reactive flag that tracks whether the dialog is open.
 */
using Reactive.Bindings;
using System.ComponentModel;

namespace ALTEVEL.Win.Client.ViewModels;

public interface IDialogViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// ダイアログの表示状態を返す
    /// </summary>
    ReactivePropertySlim<bool> IsOpen { get; }
}
