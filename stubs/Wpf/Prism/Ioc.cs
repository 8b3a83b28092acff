// Stand-in for Prism.Ioc.IContainerProvider (Prism 8): what the region navigation creates its views
// through. The app hands in its container.
namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        object Resolve(Type type);
    }
}
