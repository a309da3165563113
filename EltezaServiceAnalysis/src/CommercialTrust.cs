/*
 * Declares a bit-flag enumeration of building disciplines and a static holder of fixed settings: a
 * service address, two RSA public keys in XML form, a boolean switch, a version string and a year.
 * Nothing here runs logic; other code reads these values directly.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Elteza.ServiceAnalysis
{
    /// <summary>
    /// Each named value is zero or a distinct power of two, so values combine with bitwise OR;
    /// Architectural | Mep gives 5, and ANDing with each flag recovers the parts.
    /// </summary>
    [Flags]
    public enum CategoryDiscipline
    {
        /// <summary>
        /// Zero sets no bit, so HasFlag(Other) is true for every value; test for Other by equality
        /// instead.
        /// </summary>
        Other = 0,
        Architectural = 1,
        Structural = 2,
        Mep = 4,
        CivilSite = 8
    }

    internal static class CommercialTrust
    {
        /// <summary>
        /// As const fields, these values are copied into each reading call site at compile time, so
        /// changing one needs a rebuild of the code that uses it.
        /// </summary>
        internal const string ServiceUrl = "https://licensing.example/quantity-plugin";
        /// <summary>
        /// RSA public key in the XML key-value form that RSA.FromXmlString reads; it holds only a
        /// modulus and an exponent, no private parameters.
        /// </summary>
        internal const string LeasePublicKey = "<RSAKeyValue><Modulus>rRqSm1xJAb8BnIdDFinXBAcEb9cLMol5IOU/11MwCAcZVKX+xuW9YiSrYTaMqshrUVmomJFhJ/qTXS8ExgaZw5GUFn84h07ejLgrxNUY6TtDlerp0bqECmkbFytPWsJv4s2wzcXa93u0LGERp5Xqzn9V/EowVl0QqiMD+roF/mvXtheD8J6956FFYRNhKegQVrCqz5zRyF9JXAf5EhqVpEAXGnc09GqVcE487akVMLeb58tgpsE9Lz0ucsqJKmpVsqf0S2lrgxUBYvsh/NPl4YKZVex3Grhl0sYHXzrvzM0eWHidMtxUkm+H73wClrMOg6cZA3yZg70zTBVRUNeUIbHPopeXGucMxMGdcTUeFMOLk7sWzt9sOxS71s9kdAn59n9SqNmn/2yZosy69r4bbb6sGwpwuqf72nYmzMq3fZCqsVZfxR+k4Qd8ezO47cl45TFqdFWvFTWI3Xfc9h0Z7ByDrgzwtWpTfU6nWNMZ0/En+aV3h9196pmujJy74DTP</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Different modulus from the key above, so a signature that verifies against one key will
        /// not verify against the other.
        /// </summary>
        internal const string UpdatePublicKey = "<RSAKeyValue><Modulus>xqWx55bplG/efFQ6oTkfXCt1kOoqHtK4pu2EUL5jqrE9ufSqZntK84l/c1/DX6u9FcLXIf5ln0WXuxhdNe6qPxZCPcN0yyVVahHzEVzitc5RTAJEFNs02jzXq1fZJhP6vIqJKonETraAcOFKvHb4qDP7py7d/vlkqp8qgabgXhLVX33On6hY443tQuhg/Lml3KNzppgxMAr46hmEMDV6W0a703yEaRINsko7j+2KtcpS71MriyONJUWXSxmLqZ9jX7TNY/IOrGriEBbHzRepNHSVAnhvF0TO7f1TLqrWR/YFf2D2dasJCZ+u23KAuU1nkhyd1ybls/3jvixX5DpHYu0v+jI9x8AGzA8TOfcZM0E7uwzN//tPUNOAqTEDqBb97g5jAlAKx+he3c+ylZdgaddzODC9GdDe7PkfNqZzATaznCOzeC3Jt39i2ePXeh0w7wCFoowwusOuT/+haq8TWRoehU0K/Ce+9e8PInBXXYOrmxaxk/Wk/zcOgo/Ky4Nb</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        internal const bool LocalReview = false;
        internal const string Version = "0.7.0";
        internal const int NavisworksYear = 2027;
    }
}
