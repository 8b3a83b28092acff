using System.Reactive.Subjects;

namespace ALTEVEL.Core.Models
{
    /// <summary>
    /// Asks the main window to open the input dialog whose view model is TDialogVm, and returns
    /// what the dialog answers.
    /// </summary>
    public class PromptService
    {
        private readonly Subject<PromptModel> model = new();

        public IObservable<PromptModel> Model => model;

        public Task<bool> PromptAsync<TDialogVm>()
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            model.OnNext(new PromptModel { Type = typeof(TDialogVm), Tcs = tcs });
            return tcs.Task;
        }
    }
}
