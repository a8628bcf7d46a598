/*
 * Declares Variant, a mutable record of public integer fields, two int arrays and two strings.
 */
using System;

namespace OreEnrichment
{
    public sealed class Variant
    {
        public int Id;
        public int Product, Ore, Dust, BatchesIn, BatchesOut;
        public int Type;
        public int[] Extra, ExtraN;
        public int Per;
        public int Tab, Row, Col, Tech;
        public string Badge, Suffix;
    }
}
