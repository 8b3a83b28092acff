using System.Reactive.Subjects;
using System.Runtime.ExceptionServices;

namespace ALTEVEL.Core.Models
{
    /// <summary>
    /// Shows a loading dialog that runs an action. LoadAsync ends when the dialog closes; an
    /// exception from the action is thrown from LoadAsync after the dialog has closed.
    /// </summary>
    public class LoadingService
    {
        private readonly Subject<LoadingModel> model = new();

        public IObservable<LoadingModel> Model => model;

        public async Task LoadAsync(Func<Task> action, string message = "", string title = "", bool displayTime = true)
        {
            ExceptionDispatchInfo? error = null;
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            model.OnNext(new LoadingModel
            {
                Title = title,
                Message = message,
                ShouldStack = true,
                DisplayTime = displayTime,
                Tcs = tcs,
                Action = async () =>
                {
                    try
                    {
                        await action();
                    }
                    catch (Exception ex)
                    {
                        error = ExceptionDispatchInfo.Capture(ex);
                    }
                },
            });
            await tcs.Task;
            error?.Throw();
        }
    }
}
