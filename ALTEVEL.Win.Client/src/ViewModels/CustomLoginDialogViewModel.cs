/*
 * Collects a login URL in a prompt dialog and, when OK is pressed, stores it on the shared login
 * session. Init builds both commands around the given prompt model and opens the dialog last. OK
 * and Cancel each close the dialog and complete the model's task once, with true for OK and false
 * for Cancel.
 */
namespace ALTEVEL.Win.Client.ViewModels
{
    public class CustomLoginDialogViewModel : BindableBase, IPromptDialogViewModel
    {
        public string Title { get; set; } = default!;

        public DelegateCommand OkCommand { get; set; } = default!;

        public DelegateCommand CancelCommand { get; set; } = default!;

        public bool UseCancel { get; set; }

        public ReactivePropertySlim<bool> IsOpen { get; set; } = new();

        public ReactivePropertySlim<string?> LoginUrl { get; set; } = new();

        private readonly LoginSession loginSession;

        public CustomLoginDialogViewModel(LoginSession loginSession)
        {
            this.loginSession = loginSession;
        }

        public void Init(PromptModel model)
        {
            UseCancel = true;

            OkCommand = new(
                () =>
                {
                    // The IsOpen check turns a second press after closing into a no-op, so
                    // SetResult is never reached twice on the same task.
                    if (IsOpen.Value is false)
                        return;
                    IsOpen.Value = false;
                    loginSession.CustomLoginUrl = LoginUrl.Value;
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
