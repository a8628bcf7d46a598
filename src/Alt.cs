/*
 * Declares Alt, a mutable record of ids, arrays, names and flags, with Ore defaulting to -1.
 */
namespace OreEnrichment
{
    public sealed class Alt
    {
        public int Id, Type, Time, Row, Col, Tech, GbType, Normal;
        public int[] In, InN, Out, OutN;
        public string Name, Tier, Badge;
        public int Ore = -1;
        public bool Handcraft;
    }
}
