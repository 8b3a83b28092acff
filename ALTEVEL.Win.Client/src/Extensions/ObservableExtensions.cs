/*
 * Turns any observable into a stream of true values, by default ignoring its first emission.
 */
using System;
using System.Reactive.Linq;

namespace ALTEVEL.Win.Client.Extensions;

public static class ObservableExtensions
{
    public static IObservable<bool> ChangedAsObservable<T>(this IObservable<T> self, bool skipFirst = true)
    {
        return (skipFirst ? self.Skip(1) : self).Select(_ => true);
    }
}
