namespace Valrirex.Setup {
    /// <summary>
    /// These are SHA-256 hex digests of the embedded resources, matched in lowercase by
    /// Payload.Resource.
    /// </summary>
    public static class PayloadHashes {
        public const string Plugin = "2da9d3542dfa531af58d37da4a9715c82bdd59bc94380bfb8123c0ad38a597c7";
        public const string Updater = "45511018189ec24efd22ed6f526556c304d876e72328dd46fd016fe21ed7aaed";
        public const string Package = "ad75f77bb7513145dbb74f8b438ec2e3a686e034b66487872cf44d541010848a";
    }
}
