namespace Valrirex.Setup {
    /// <summary>
    /// These are SHA-256 hex digests of the embedded resources, matched in lowercase by
    /// Payload.Resource.
    /// </summary>
    public static class PayloadHashes {
        public const string Plugin = "8531f5828ce09bb2436e98fd422f1d6c8a661da00524799b1cf68ae4831d7a40";
        public const string Updater = "294c5464c3a7d6fbf08d444233cb6af72ce244584996ac70c838ee53d0783fc2";
        public const string Package = "ad75f77bb7513145dbb74f8b438ec2e3a686e034b66487872cf44d541010848a";
    }
}
