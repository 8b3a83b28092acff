using System.Globalization;

namespace ALTEVEL.Core.Models.Entity
{
    /// <summary>
    /// The contract number (ras_seq). ToString gives back the text it was made from, which names the
    /// key files and feeds the key derivation. Equality and order follow the number; no key is null.
    /// </summary>
    public class RasSequence : IEquatable<RasSequence>, IComparable<RasSequence>, IComparable
    {
        private readonly string? _text;

        public long Seq { get; }

        public RasSequence(string rasSeq)
        {
            Seq = long.Parse(rasSeq.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
            _text = rasSeq;
        }

        public RasSequence(long seq)
        {
            Seq = seq;
            _text = null;
        }

        public static implicit operator RasSequence(long seq) => new(seq);

        public override string ToString() => _text ?? Seq.ToString(CultureInfo.InvariantCulture);

        public bool Equals(RasSequence? other) => other is not null && Seq == other.Seq;
        public override bool Equals(object? obj) => obj is RasSequence other && Equals(other);
        public override int GetHashCode() => Seq.GetHashCode();
        public int CompareTo(RasSequence? other) => other is null ? 1 : Seq.CompareTo(other.Seq);
        public int CompareTo(object? obj) => obj is RasSequence other ? CompareTo(other) : 1;

        public static bool operator ==(RasSequence? left, RasSequence? right) => left?.Equals(right) ?? right is null;
        public static bool operator !=(RasSequence? left, RasSequence? right) => !(left == right);
    }
}
