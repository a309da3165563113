namespace Valrirex.Setup {
    /// <summary>
    /// These are SHA-256 hex digests of the embedded resources, matched in lowercase by
    /// Payload.Resource.
    /// </summary>
    public static class PayloadHashes {
        public const string Plugin = "a407c67fbd1bda73899a48a99be54d0042a64c9010844431f499976437427fe3";
        public const string Updater = "3f14102d89744d8ceef501bb3abf8b1d360ed05016b66c133c5c6f33b981f353";
        public const string Package = "ad75f77bb7513145dbb74f8b438ec2e3a686e034b66487872cf44d541010848a";
    }
}
