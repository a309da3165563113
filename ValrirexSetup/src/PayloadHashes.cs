namespace Valrirex.Setup {
    /// <summary>
    /// These are SHA-256 hex digests of the embedded resources, matched in lowercase by
    /// Payload.Resource.
    /// </summary>
    public static class PayloadHashes {
        public const string Plugin = "1bdad30a26f8210f8897cad96031c16ae078cedfae9ff97aed892ccb458b3d65";
        public const string Updater = "421c763fa5f84a7e784195394f7c5e56fa26406fd8da8d20be10ac3e8baacf42";
        public const string Package = "ad75f77bb7513145dbb74f8b438ec2e3a686e034b66487872cf44d541010848a";
    }
}
