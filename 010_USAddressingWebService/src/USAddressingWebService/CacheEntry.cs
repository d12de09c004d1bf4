namespace USAddressingWebService
{
    /// <summary>
    /// One street range used to build type-down suggestions: the street and its directions and
    /// suffix, the low and high premise numbers, and which numbers the range holds (ODD, EVEN or
    /// BOTH).
    /// </summary>
    public class CacheEntry
    {
        public string Street { get; set; }
        public string Predir { get; set; }
        public string Suffix { get; set; }
        public string Postdir { get; set; }
        public string Lowprem { get; set; }
        public string Highprem { get; set; }
        public string Parity { get; set; }
    }
}
