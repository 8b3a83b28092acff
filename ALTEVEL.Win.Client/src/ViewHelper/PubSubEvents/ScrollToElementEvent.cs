using Prism.Events;

namespace ALTEVEL.Win.Client.ViewHelper.PubSubEvents
{
    /// <summary>
    /// Asks the settings views to scroll to the element of the given x:Name.
    /// </summary>
    public class ScrollToElementEvent : PubSubEvent<string>
    {
    }
}
