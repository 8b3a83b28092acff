namespace ALTEVEL.Win.Client.ViewHelper
{
    /// <summary>
    /// A bool in a box of its own. Each new instance is a new value for a reactive property, so
    /// setting the same bool again is still seen as a change (the window is minimized or restored
    /// again).
    /// </summary>
    public sealed class BoolProperty
    {
        public BoolProperty(bool value)
        {
            Value = value;
        }

        public bool Value { get; }

        public override string ToString() => Value.ToString();
    }
}
