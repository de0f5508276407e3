/*
 * Checks an RSA signature against the SHA-1 hash of the data, using a provider built from a
 * Base64-embedded constant.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace java_launcher_wpf
{
    public static class Crypto
    {
        private static readonly String BASE64 = "LS0tLS1CRUdJTiBQVUJMSUMgS0VZLS0tLS0KTUlJQklqQU5CZ2txaGtpRzl3MEJBUUVGQUFPQ0FROEFNSUlCQ2dLQ0FRRUF0WVhjOTYwNUtEcmRlWEVhTDZoOQp5ZTU4VlhYUUEyZnNtcmxPM0tZejdkcnc5a2xNTXp3NHl4ZjFuT1R0Mk9vWEtBS2F2U09FVVJPKzVvZWFDSUJVCldRV09xc3gwM2c0aEwwN2ZDMWZoWFd5TGhnZDc2YnQ4SS9LL1MxZ250OHJZY3VLRXdUbUtMN2NzbmhhYzZmSlMKbHBtQ1kzUW5aSlBPKy94eXdKOURLMnZTaDhDa3cxQWJZd09UTlBZbXZOS0ZTMzJ2a3BNdXczU0x2SEs5ekdDKwpCbGxSL3RBUHdVMmd3c2oxV3IyNDJpR01nNGVlL0dEdlM5bGdiN0MzeXlRSnVwV0lyVUlyT0dxTnNDWmxzd08rCnB1U2xVMjZFOW1WQ05mZHlPNGVGTldRd3dMbE1QNXhJMHptbG4ra3Vzc3o1ME9mcE10VG9EQ3QrZ1RIUURFQzYKb3dJREFRQUIKLS0tLS1FTkQgUFVCTElDIEtFWS0tLS0tCg==";
        /// <summary>
        /// Decoded once, during type initialization. GetCert then reads these bytes as UTF-8 text
        /// for PemKeyUtils.
        /// </summary>
        private static readonly byte[] PEM = Convert.FromBase64String(BASE64);

        public static Boolean Verify(byte[] data, byte[] signature)
        {
            // A new provider is built from the constant on every call.
            RSACryptoServiceProvider csp = GetCert();
            SHA1Managed hasher = new SHA1Managed();
            byte[] hash = hasher.ComputeHash(data);
            // The hash is checked under the SHA-1 OID, and a signature that does not match gives
            // false.
            return csp.VerifyHash(hash, CryptoConfig.MapNameToOID("SHA1"), signature);
        }

        private static RSACryptoServiceProvider GetCert()
        {
            return PemKeyUtils.GetRSAProviderFromPem(Encoding.UTF8.GetString(PEM));
        }
    }
}
