/*
 * On OK, the prompt dialog closes, hands the entered password to the home service for validation
 * and then completes the prompt's task with true. Cancel closes the dialog and completes the task
 * with false. Init sets up both commands for the given model before opening the dialog.
 */
namespace ALTEVEL.Win.Client.ViewModels
{
    public class PasswordDialogViewModel : BindableBase, IPromptDialogViewModel
    {
        private readonly HomeService service;

        public string Title { get; set; } = default!;

        public DelegateCommand OkCommand { get; set; } = default!;

        public DelegateCommand CancelCommand { get; set; } = default!;

        public bool UseCancel { get; set; }

        public ReactivePropertySlim<bool> IsOpen { get; set; } = new();

        public ReactivePropertySlim<string?> Password { get; set; } = new();

        public PasswordDialogViewModel(HomeService service)
        {
            this.service = service;
        }

        public void Init(PromptModel model)
        {
            UseCancel = true;

            OkCommand = new(
                async () =>
                {
                    if (IsOpen.Value is false)
                        return;
                    IsOpen.Value = false;

                    // True here only means the user confirmed; judging the password is left to
                    // ValidatePasswordAsync.
                    await service.ValidatePasswordAsync(Password.Value);
                    model.Tcs.SetResult(true);
                });

            CancelCommand = new(
                () =>
                {
                    if (IsOpen.Value is false)
                        return;
                    IsOpen.Value = false;
                    model.Tcs.SetResult(false);
                });

            IsOpen.Value = true;
        }
    }
}
