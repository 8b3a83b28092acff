using System.Windows;

namespace ALTEVEL.Win.Client.ViewModels
{
    /// <summary>
    /// Message dialog whose result is true for OK, false for Cancel, or cancelled through the
    /// model's token.
    /// </summary>
    public class MessageDialogViewModel : BindableBase, IDialogViewModel
    {
        public string Title { get; set; } = default!;

        public string Message { get; set; } = default!;

        public DelegateCommand OkCommand { get; set; } = default!;

        public DelegateCommand CancelCommand { get; set; } = default!;

        public DelegateCommand CopyToClipboard { get; set; } = default!;

        public bool UseCancel { get; set; }

        public bool ShouldStack { get; set; }

        public ReactivePropertySlim<bool> IsOpen { get; set; } = new();

        public MessageDialogViewModel()
        {
        }

        public MessageDialogViewModel(NotifyModel model)
        {
            Title = model.Title;
            Message = model.Message;
            UseCancel = model.UseCancel;
            ShouldStack = model.ShouldStack;

            CopyToClipboard = new(() =>
            {
                try
                {
                    // When the title is empty, only the message is copied; otherwise the title
                    // comes first on its own line.
                    Clipboard.SetText((Title == string.Empty ? "" : Title + Environment.NewLine) + Message);
                }
                catch { }
            });

            OkCommand = new(() =>
            {
                if (IsOpen.Value is false)
                {
                    return;
                }
                IsOpen.Value = false;
                model.Tcs?.TrySetResult(true);
            });

            CancelCommand = new(() =>
            {
                if (IsOpen.Value is false)
                {
                    return;
                }
                IsOpen.Value = false;
                model.Tcs?.TrySetResult(false);
            });

            // The dialog is open before the token is registered, so that a token cancelled already
            // closes it and cancels the task at once.
            IsOpen.Value = true;

            // The task source is passed as state; a null Tcs fails the type check, so the token is
            // then ignored.
            model.CancellationToken.Register((obj, cancellationToken) =>
            {
                if (obj is TaskCompletionSource<bool> tcs)
                {
                    // If OK or Cancel has already closed the dialog, cancellation does nothing, and
                    // a completion racing with it on another thread is ignored, so the task is
                    // never completed twice.
                    if (IsOpen.Value is false)
                    {
                        return;
                    }
                    IsOpen.Value = false;
                    tcs.TrySetCanceled(cancellationToken);
                }
            }, model.Tcs);
        }
    }
}
