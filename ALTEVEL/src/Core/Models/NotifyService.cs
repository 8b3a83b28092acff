using System.Reactive.Subjects;

namespace ALTEVEL.Core.Models
{
    /// <summary>
    /// Puts messages on Model for the main window to show as dialogs, and on ToastModel for
    /// toasts. The awaited calls end when the dialog sets the model's Tcs.
    /// </summary>
    public class NotifyService
    {
        private const string ErrorTitle = "エラー";

        private readonly Subject<NotifyModel> model = new();
        private readonly Subject<NotifyModel> toastModel = new();

        public IObservable<NotifyModel> Model => model;
        public IObservable<NotifyModel> ToastModel => toastModel;

        public Task NotifyAsync(string message)
        {
            return NotifyAsync(message, string.Empty, true);
        }

        public Task NotifyAsync(string message, string title, bool shouldStack)
        {
            return ShowAsync(message, title, false, shouldStack);
        }

        public Task NotifyErrorAsync(string message)
        {
            return ShowAsync(message, ErrorTitle, false, true);
        }

        /// <summary>
        /// Asks with OK and Cancel; true for OK.
        /// </summary>
        public Task<bool> ConfirmAsync(string message)
        {
            return ShowAsync(message, string.Empty, true, true);
        }

        /// <summary>
        /// Shows the message without waiting for it to be closed.
        /// </summary>
        public void Notify(string message)
        {
            _ = ShowAsync(message, string.Empty, false, true);
        }

        public void NotifyError(string message)
        {
            _ = ShowAsync(message, ErrorTitle, false, true);
        }

        public void Toast(string message)
        {
            toastModel.OnNext(new NotifyModel { Message = message });
        }

        private Task<bool> ShowAsync(string message, string title, bool useCancel, bool shouldStack)
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            model.OnNext(new NotifyModel
            {
                Title = title,
                Message = message,
                UseCancel = useCancel,
                ShouldStack = shouldStack,
                Tcs = tcs,
            });
            return tcs.Task;
        }
    }
}
