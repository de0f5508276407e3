using ICSharpCode.SharpZipLib.GZip;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace java_launcher_wpf
{
    /// <summary>
    /// Signed update info: the bootstrap jar, this exe and the JRE catalogue.
    /// </summary>
    public class UpdateMeta
    {
        public BootstrapMeta bootstrap_java;
        public BootstrapMeta bootstrap_win;
        public RemoteJavaMetaList java;

        private const int SignatureLength = 256;

        /// <summary>
        /// Downloads the update info. When signed, the body is a 256-byte signature followed by the gzip
        /// data it signs. The JSON is written to saveTo only once it is verified and parsed.
        /// </summary>
        public static UpdateMeta Fetch(Uri url, bool signed, string saveTo)
        {
            byte[] body;
            using (var client = new WebClient())
            {
                body = client.DownloadData(url);
            }

            var compressed = body;
            if (signed)
            {
                compressed = body.Skip(SignatureLength).ToArray();
                if (!Crypto.Verify(compressed, body.Take(SignatureLength).ToArray()))
                    throw new CryptographicException("update info signature does not match: " + url);
            }

            string json;
            using (var reader = new StreamReader(new GZipInputStream(new MemoryStream(compressed)), Encoding.UTF8))
            {
                json = reader.ReadToEnd();
            }

            var meta = JsonConvert.DeserializeObject<UpdateMeta>(json) ?? throw new InvalidDataException("empty update info: " + url);
            File.WriteAllText(saveTo, json);
            return meta;
        }
    }

    public class BootstrapMeta
    {
        public string version;
        /// <summary>
        /// sha256 of the file, hex.
        /// </summary>
        public string checksum;
        public Uri[] url;
    }

    public class RemoteJavaMetaList
    {
        /// <summary>
        /// JRE name to its catalogue entry.
        /// </summary>
        public Dictionary<string, RemoteJavaMeta> list;
    }

    public static class PemKeyUtils
    {
        /// <summary>
        /// The public key of a PEM "PUBLIC KEY" block.
        /// </summary>
        public static RSACryptoServiceProvider GetRSAProviderFromPem(string pem)
        {
            var key = (RsaKeyParameters)new PemReader(new StringReader(pem)).ReadObject();
            var provider = new RSACryptoServiceProvider();
            provider.ImportParameters(DotNetUtilities.ToRSAParameters(key));
            return provider;
        }
    }
}
