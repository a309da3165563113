namespace Valrirex.Setup {
    /// <summary>
    /// These are SHA-256 hex digests of the embedded resources, matched in lowercase by
    /// Payload.Resource.
    /// </summary>
    public static class PayloadHashes {
        public const string Plugin = "9dac31c1bd841aea6c75476dd2aad857723b98fde0f4bca2199522234dbdf32d";
        public const string Updater = "4e3dd36bf34564a8b07d4bcb17d57e1beede2fa19cea564c7be62d28f285cc09";
        public const string Package = "ad75f77bb7513145dbb74f8b438ec2e3a686e034b66487872cf44d541010848a";
    }
}
