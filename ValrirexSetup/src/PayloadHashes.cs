/*
 * SHA-256 digests in lowercase hex. Payload.Resource compares each embedded resource against one
 * of these before installing it.
 */
namespace Valrirex.Setup {
    public static class PayloadHashes {
        public const string Plugin = "5c52c01a4f5b13cacb675fad50dc739a66ba35a7b41b1d46c7bcea559cb4686e";
        public const string Updater = "0cd9348fd83f80c377947900d6fe3f5c1488f24364e7ad6c51eb7730c2b585ec";
        public const string Package = "ad75f77bb7513145dbb74f8b438ec2e3a686e034b66487872cf44d541010848a";
    }
}
