/*
 * Asks for the secret of the RAS key the service has pre-loaded, and initializes the key with it.
 * Init copies the key's description, sequence and owner id for display, wires OK and Cancel to the
 * prompt model's task and opens the dialog. OK runs InitRasKeyAsync under a loading dialog and
 * closes with true only when the service reports success. The input commands allow only digit text
 * and drop the space key.
 */
using ALTEVEL.Core.Models.Entity;
using System.Windows.Input;

namespace ALTEVEL.Win.Client.ViewModels
{
    public class RasKeySecretDialogViewModel : BindableBase, IPromptDialogViewModel, IDisposable
    {
        private readonly LoadingService loading;

        private readonly RasKeySettingService service;

        public string Title { get; set; } = default!;

        public DelegateCommand<string> OkCommand { get; set; } = default!;

        public DelegateCommand CancelCommand { get; set; } = default!;

        public DelegateCommand<TextCompositionEventArgs> NumberValidationCommand { get; set; } = default!;

        public DelegateCommand<System.Windows.Input.KeyEventArgs> SpaceIgnoranceCommand { get; set; } = default!;

        public bool UseCancel { get; set; }

        public string? RasDesc { get; set; }

        public RasSequence RasSeq { get; set; } = default!;

        public string OwnerId { get; set; } = default!;

        private CompositeDisposable Disposable { get; } = new();

        public ReactivePropertySlim<bool> IsOpen { get; set; } = new();

        public ReactivePropertySlim<string?> Password { get; set; } = new();

        private bool isEnable = true;

        /// <summary>
        /// Matches strings made wholly of digits. ECMAScript mode limits \d to ASCII 0-9, so "123"
        /// passes while a full-width digit or "1a" does not.
        /// </summary>
        private readonly Regex numberPattern = new("^\\d+$", RegexOptions.ECMAScript);

        public RasKeySecretDialogViewModel(LoadingService loading, RasKeySettingService service)
        {
            this.loading = loading;
            this.service = service;
        }

        public void Init(PromptModel model)
        {
            UseCancel = true;
            // Init needs service.PreInitKey to be set beforehand; the null-forgiving reads throw
            // otherwise.
            RasDesc = service.PreInitKey.Value!.RasDesc;
            RasSeq = service.PreInitKey.Value!.RasSequence;
            OwnerId = service.PreInitKey.Value!.RasOwnerId;

            OkCommand = new DelegateCommand<string>(async secret =>
            {
                if (isEnable is false)
                {
                    return;
                }

                // isEnable blocks repeated OK presses while initializing. It is reset only on
                // failure, letting the user retry with the dialog still open.
                isEnable = false;
                await loading.LoadAsync(() => service.InitRasKeyAsync(secret));

                if (service.IsInitKeySuccess.Value is false)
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
                e.Handled = !numberPattern.IsMatch(e.Text);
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
