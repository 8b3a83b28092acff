/*
 * Checks an owner password in a prompt dialog and, when it matches, resets the client policy. The
 * constructor creates the password and open-state properties and both commands, with OK enabled
 * only while the password has non-whitespace text. Init subscribes the handlers to the given
 * prompt model and opens the dialog. Everything is tracked in one CompositeDisposable, so Dispose
 * also ends the subscriptions.
 */
namespace ALTEVEL.Win.Client.ViewModels
{
    public class OwnerPasswordDialogViewModel : BindableBase, IPromptDialogViewModel, IDisposable
    {
        private readonly NotifyService service;
        private readonly Domain.ClientPolicyController _clientPolicyController;

        public AsyncReactiveCommand OkCommand { get; }

        public ReactiveCommand CancelCommand { get; }

        public bool UseCancel => true;

        public ReactivePropertySlim<string?> Password { get; }

        public ReactivePropertySlim<bool> IsOpen { get; }

        private readonly CompositeDisposable disposables = new();

        public OwnerPasswordDialogViewModel(NotifyService service, Domain.ClientPolicyController clientPolicyController)
        {
            this.service = service;
            _clientPolicyController = clientPolicyController;

            Password = new ReactivePropertySlim<string?>().AddTo(disposables);
            IsOpen = new ReactivePropertySlim<bool>().AddTo(disposables);

            OkCommand = Password
                .Select(input => !string.IsNullOrWhiteSpace(input))
                .ToAsyncReactiveCommand().AddTo(disposables);

            CancelCommand = new ReactiveCommand().AddTo(disposables);
        }

        public void Init(PromptModel model)
        {
            OkCommand.Subscribe(async _ =>
            {
                if (IsOpen.Value is false)
                {
                    return;
                }

                // The dialog closes before verification, so a wrong password ends the prompt with
                // an error notice and false instead of letting the user retry.
                IsOpen.Value = false;

                var isPasswordValid = _clientPolicyController.VerifyPassword(Password.Value);

                if (isPasswordValid)
                {
                    // Reset runs only after a successful check, and each notice is awaited before
                    // the task is completed.
                    await _clientPolicyController.Reset().ConfigureAwait(false);
                    await service.NotifyAsync(Properties.Resources.msg_forcevpn_disabled).ConfigureAwait(false);
                }
                else
                {
                    await service.NotifyErrorAsync(Properties.Resources.err_incorrect_master_passwd).ConfigureAwait(false);
                }

                model.Tcs.SetResult(isPasswordValid);
            }).AddTo(disposables);

            CancelCommand.Subscribe(() =>
            {
                if (IsOpen.Value is false)
                {
                    return;
                }
                IsOpen.Value = false;
                model.Tcs.SetResult(false);
            }).AddTo(disposables);

            IsOpen.Value = true;
        }

        public void Dispose()
        {
            disposables.Dispose();
        }
    }
}
