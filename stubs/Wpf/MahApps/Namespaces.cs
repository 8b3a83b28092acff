// Stand-in for the namespaces MahApps.Metro and MahApps.Metro.Controls.Dialogs (MahApps.Metro 2).
// The client imports them but calls nothing from them.
namespace MahApps.Metro
{
    public interface IThemeManager
    {
    }
}

namespace MahApps.Metro.Controls.Dialogs
{
    public interface IDialogCoordinator
    {
    }
}
