// Stand-in for the namespace Prism.Services.Dialogs (Prism 8). The client imports it but calls
// nothing from it; its dialogs are view models shown in the main window's dialog host.
namespace Prism.Services.Dialogs
{
    public interface IDialogService
    {
    }
}
