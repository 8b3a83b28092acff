/*
 * Pairs a RasSequence with its description for display, built from both values or from a
 * RasKeyViewInfo; disposing it disposes its CompositeDisposable.
 */
using System;
using ALTEVEL.Core.Models.Entity;
using System.Reactive.Disposables;

namespace ALTEVEL.Win.Client.ViewModels;
public class RasKeyItemViewModel : IDisposable
{
    System.Reactive.Disposables.CompositeDisposable Disposable { get; } = new System.Reactive.Disposables.CompositeDisposable();
    public RasSequence RasSeq { get; }
    public string Description { get; }
    public int Index { get;  }
    /// <summary>
    /// Index, colon, two spaces, then the description.
    /// </summary>
    public string DescriptionWithIndex => $"{Index}:  {Description}";

    public RasKeyItemViewModel(RasSequence rasSequence,string rasDesc)
    {
        RasSeq = rasSequence;
        Description = rasDesc;
       
    }
    /// <summary>
    /// Tuple deconstruction assigns the sequence first, then the description.
    /// </summary>
    public RasKeyItemViewModel(RasKeyViewInfo key)
    {
        (RasSeq, Description) = key;
      
    }
    public void Dispose()
    {
        this.Disposable.Dispose();
    }
}
