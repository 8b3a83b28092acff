using ALTEVEL.Core.Models;

namespace ALTEVEL.Tests.Core
{
    /// <summary>
    /// The dialog side is played as the main window's dialogs do: they set the model's Tcs.
    /// </summary>
    public class MessageServiceTests
    {
        [Fact]
        public async Task ConfirmAsyncReturnsTheDialogsAnswer()
        {
            var notify = new NotifyService();
            NotifyModel? shown = null;
            notify.Model.Subscribe(x => shown = x);

            var confirm = notify.ConfirmAsync("sure?");
            Assert.True(shown!.UseCancel);
            Assert.Equal("sure?", shown.Message);
            Assert.False(confirm.IsCompleted);
            shown.Tcs!.SetResult(true);
            Assert.True(await confirm);
        }

        [Fact]
        public async Task LoadAsyncRunsItsActionAndEndsWhenTheDialogCloses()
        {
            var loading = new LoadingService();
            LoadingModel? shown = null;
            loading.Model.Subscribe(x => shown = x);
            var ran = false;

            var load = loading.LoadAsync(() => { ran = true; return Task.CompletedTask; }, "working", displayTime: false);
            Assert.Equal("working", shown!.Message);
            Assert.False(ran);
            await shown.Action();
            Assert.True(ran);
            Assert.False(load.IsCompleted);
            shown.Tcs!.SetResult(true);
            await load;

            // A failing action still lets the dialog close; the error reaches the caller after it.
            var failing = loading.LoadAsync(() => throw new InvalidOperationException("boom"));
            await shown.Action();
            shown.Tcs!.SetResult(true);
            await Assert.ThrowsAsync<InvalidOperationException>(() => failing);
        }

    }
}
