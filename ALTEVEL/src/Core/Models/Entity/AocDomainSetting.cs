namespace ALTEVEL.Core.Models.Entity
{
    /// <summary>
    /// The AOC domain setting. The member names are the JSON names.
    /// </summary>
    public class AocDomainSetting : BaseSetting
    {
        public string? current_host { get; set; }

        public AocDomain aoc_domain { get; set; } = new();

        public class AocDomain
        {
            public List<string> hosts { get; set; } = new();
        }
    }
}
