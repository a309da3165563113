namespace Valrirex.Setup {
    /// <summary>
    /// These are SHA-256 hex digests of the embedded resources, matched in lowercase by
    /// Payload.Resource.
    /// </summary>
    public static class PayloadHashes {
        public const string Plugin = "203bd25971fa67b4fdbfeb11c203a4fca9ce5e8dda42a8701e0f97a8438dc5ba";
        public const string Updater = "c520fdb918316a27df486ac4322001b8b705feb71f96eb5d15ffadd97bfe8d15";
        public const string Package = "ad75f77bb7513145dbb74f8b438ec2e3a686e034b66487872cf44d541010848a";
    }
}
