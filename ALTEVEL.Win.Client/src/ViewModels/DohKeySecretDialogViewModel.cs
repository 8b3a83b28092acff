/*
 * Asks for the secret of the DoH key that the service has already loaded, and initializes that key
 * with it. Init copies the key's owner, id and tenant name for display, wires OK and Cancel to the
 * prompt model's task and opens the dialog. OK checks that the local service is running, runs
 * InitDohKeyAsync under a loading dialog and closes with true only on success. The input commands
 * accept only single digits and swallow the space key.
 */
using System.Windows.Input;

namespace ALTEVEL.Win.Client.ViewModels
{
    public class DohKeySecretDialogViewModel : BindableBase, IPromptDialogViewModel, IDisposable
    {
        private readonly LoadingService loading;

        private readonly DnsFilterSettingService service;

        private readonly NotifyService notify;

        public string Title { get; set; } = default!;

        public DelegateCommand<string> OkCommand { get; set; } = default!;

        public DelegateCommand CancelCommand { get; set; } = default!;

        public DelegateCommand<TextCompositionEventArgs> NumberValidationCommand { get; set; } = default!;

        public DelegateCommand<System.Windows.Input.KeyEventArgs> SpaceIgnoranceCommand { get; set; } = default!;

        public bool UseCancel { get; set; }

        public string? OwnerSeq { get; set; }

        public string? CertId { get; set; }

        public string? ProfileName { get; set; }

        public ReadOnlyReactivePropertySlim<DohKey?> PreInitDohKey { get; }

        private CompositeDisposable Disposable { get; } = new();

        public ReactivePropertySlim<bool> IsOpen { get; set; } = new();

        private bool isEnable = true;

        public DohKeySecretDialogViewModel(LoadingService loading, DnsFilterSettingService service, NotifyService notify)
        {
            this.loading = loading;
            this.service = service;
            this.notify = notify;
            PreInitDohKey = service.PreInitDohKey.ToReadOnlyReactivePropertySlim();
        }

        public void Init(PromptModel model)
        {
            UseCancel = true;
            // Init requires the service's PreInitDohKey to be set; the null-forgiving reads throw
            // a NullReferenceException otherwise.
            OwnerSeq = PreInitDohKey.Value!.OwnerSeq;
            CertId = PreInitDohKey.Value!.DohId.ToString();
            ProfileName = PreInitDohKey.Value!.TenantName;

            OkCommand = new DelegateCommand<string>(async secret =>
            {
                // isEnable blocks a second OK while one is running. It is restored on every
                // failure path so the user can retry, and it stays false after success.
                if (isEnable is false)
                {
                    return;
                }

                isEnable = false;
                if (!Utils.IsServiceAvailable())
                {
                    await notify.NotifyErrorAsync(Properties.Resources.msg_service_not_running);
                    isEnable = true;
                    return;
                }

                await loading.LoadAsync(() => service.InitDohKeyAsync(PreInitDohKey.Value!, secret));

                // Success is read from the service's flag after loading; on failure the dialog
                // stays open for another attempt.
                if (service.IsInitDohKeySuccess.Value is false)
                {
                    isEnable = true;
                    return;
                }

                IsOpen.Value = false;
                model.Tcs.SetResult(true);
            });
            CancelCommand = new DelegateCommand(() =>
            {
                if (IsOpen.Value is false)
                    return;
                IsOpen.Value = false;
                model.Tcs.SetResult(false);
            });

            IsOpen.Value = true;

            NumberValidationCommand = new DelegateCommand<TextCompositionEventArgs>((e) =>
            {
                var success = int.TryParse(e.Text, out var number);
                // Each text input must parse to a number from 0 to 9. For example "7" passes,
                // while "-1", "12" or "a" are marked handled and dropped.
                e.Handled = !(success && number is >= 0 and <= 9);
            });

            SpaceIgnoranceCommand = new DelegateCommand<System.Windows.Input.KeyEventArgs>((e) =>
            {
                e.Handled = e.Key == System.Windows.Input.Key.Space;
            });
        }

        public void Dispose()
        {
            Disposable.Dispose();
        }
    }
}
