/*
 * Shows a loading message while the model's action runs. DoActionAsync awaits the action, then
 * closes the dialog and completes the model's task with true, while Cancel closes it earlier and
 * completes the task with false. The parameterless constructor leaves the model unset, so
 * DoActionAsync needs the model constructor.
 */
namespace ALTEVEL.Win.Client.ViewModels
{
    public class LoadingDialogViewModel : BindableBase, IDialogViewModel
    {
        private LoadingModel model = default!;

        public string Title { get; set; } = default!;

        public string Message { get; set; } = default!;

        public DelegateCommand CancelCommand { get; set; } = default!;

        public bool UseCancel { get; set; }

        public bool ShouldStack { get; set; }

        public ReactivePropertySlim<bool> IsOpen { get; set; } = new();

        public LoadingDialogViewModel()
        {
        }

        public LoadingDialogViewModel(LoadingModel model)
        {
            this.model = model;

            Title = model.Title;
            Message = model.Message;
            UseCancel = model.UseCancel;
            ShouldStack = model.ShouldStack;
            CancelCommand = new(() =>
            {
                if (IsOpen.Value is false)
                {
                    return;
                }
                IsOpen.Value = false;
                // Cancel does not stop the action; it only closes the dialog and completes the
                // task with false.
                model.Tcs?.SetResult(false);
            });
            IsOpen.Value = true;
        }

        public async Task DoActionAsync()
        {
            await model.Action();
            // If Cancel has already set the result, the dialog is closed and the result stays
            // false.
            IsOpen.Value = false;
            model.Tcs?.TrySetResult(true);
        }
    }
}
