/*
 * Dialog view model contract that is prepared from a PromptModel through Init.
 */
#nullable disable
using ALTEVEL.Core.Models;
using System.ComponentModel;

namespace ALTEVEL.Win.Client.ViewModels;

public interface IPromptDialogViewModel : IDialogViewModel, INotifyPropertyChanged
{
    void Init(PromptModel model);
}
