/*
 * Mutable field-only record: twelve integers, two integer arrays and two strings, without
 * behaviour.
 */
using System;

namespace OreEnrichment
{
    public sealed class Variant
    {
        public int Id, Product, Ore, Dust, BatchesIn, BatchesOut, Type, Per, Tab, Row, Col, Tech;
        public int[] Extra, ExtraN;
        public string Badge;
        public string Suffix;
    }
}
