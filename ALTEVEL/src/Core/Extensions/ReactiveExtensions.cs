using System.Reactive.Linq;

namespace ALTEVEL.Core.Extensions
{
    public static class ReactiveExtensions
    {
        /// <summary>
        /// Runs an asynchronous handler for each value, one at a time and in order.
        /// </summary>
        public static IDisposable SubscribeAsync<T>(this IObservable<T> source, Func<T, Task> onNext)
        {
            return source
                .Select(x => Observable.FromAsync(() => onNext(x)))
                .Concat()
                .Subscribe();
        }
    }
}
