namespace Valrirex.Setup {
    /// <summary>
    /// These are SHA-256 hex digests of the embedded resources, matched in lowercase by
    /// Payload.Resource.
    /// </summary>
    public static class PayloadHashes {
        public const string Plugin = "5a6a528173417884c3fd2c86cc0b0f2cf3e863333f911c94ed0422462f0ad2f1";
        public const string Updater = "57b226dd252c95d2ff5c6bf1429859b97b861ecd2c1484b0a924b5a7f35ae52e";
        public const string Package = "b6713d2fc00953c35f439f3a42c3d83395d045b0ffe9725189f4a86ba166053d";
    }
}
