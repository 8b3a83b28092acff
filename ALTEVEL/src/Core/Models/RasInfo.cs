using System.Text;

namespace ALTEVEL.Core.Models
{
    /// <summary>
    /// Builds the dump text of a key: one "key&lt;separator&gt;value" line per entry.
    /// </summary>
    public class RasInfo
    {
        private readonly string _separator;
        private readonly StringBuilder _builder = new();

        public RasInfo(string separator)
        {
            _separator = separator;
        }

        public void AppendLine(string key, object? value)
        {
            _builder.Append(key).Append(_separator).Append(value).AppendLine();
        }

        public override string ToString() => _builder.ToString();
    }
}
