namespace Valrirex.Setup {
    /// <summary>
    /// These are SHA-256 hex digests of the embedded resources, matched in lowercase by
    /// Payload.Resource.
    /// </summary>
    public static class PayloadHashes {
        public const string Plugin = "3cf8a263e18dcee3f29aa8a8a4a51b7f9578e7d9d41975ecde6cb86b6f6cb806";
        public const string Updater = "a7ae85901106e2ed5d5d8d96f170d954497872534f100c95bd2612c62dfdabc4";
        public const string Package = "ad75f77bb7513145dbb74f8b438ec2e3a686e034b66487872cf44d541010848a";
    }
}
