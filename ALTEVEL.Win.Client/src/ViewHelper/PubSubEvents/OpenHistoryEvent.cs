using Prism.Events;

namespace ALTEVEL.Win.Client.ViewHelper.PubSubEvents
{
    /// <summary>
    /// Asks the main window to open the history window.
    /// </summary>
    public class OpenHistoryEvent : PubSubEvent
    {
    }
}
