/*
 * Checks and authenticates update descriptions before anything is installed. Parse caps the JSON
 * at 64 KiB, deserializes it and hands it to Verify. Verify first rebuilds a fixed, line-based
 * byte form with Canonical, which rejects malformed fields, and then checks the RSA signature over
 * those bytes against UpdateTrust.PublicKey. VerifyFile runs Verify again and then ties a file on
 * disk to the manifest by size, SHA-256 digest, assembly name and assembly version.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace NudgeLink
{
    public class UpdateManifest
    {
        public string version;
        public string url;
        public string sha256;
        /// <summary>
        /// Base64 of an RSA signature over the Canonical bytes built from the other four fields.
        /// </summary>
        public string signature;
        public long size;
    }

    public static class UpdateContract
    {
        /// <summary>
        /// 33,554,432 bytes (32 MiB); Canonical rejects any declared size above this or below 1.
        /// </summary>
        public const long MaximumSize = 32L * 1024 * 1024;

        public static Version Current
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        /// <summary>
        /// Returns the parsed Uri only for an absolute https address of at most 2048 characters
        /// with no control characters, user info, fragment or loopback host; anything else throws
        /// InvalidDataException.
        /// </summary>
        public static Uri Https(string value)
        {
            Uri uri;
            if (String.IsNullOrWhiteSpace(value) || value.Length > 2048 ||
                value.Any(char.IsControl) || !Uri.TryCreate(value, UriKind.Absolute, out uri) ||
                uri.Scheme != "https" || !String.IsNullOrEmpty(uri.UserInfo) ||
                !String.IsNullOrEmpty(uri.Fragment) || uri.IsLoopback)
            {
                throw new InvalidDataException("Χρειάζεται έγκυρη δημόσια διεύθυνση HTTPS.");
            }
            return uri;
        }

        public static byte[] Canonical(UpdateManifest m)
        {
            Version v;
            if (m == null || !Version.TryParse(m.version, out v) || v.Major < 0 ||
                m.size < 1 || m.size > MaximumSize || m.sha256 == null ||
                m.sha256.Length != 64 || !m.sha256.All(Uri.IsHexDigit))
                throw new InvalidDataException("Μη έγκυρη περιγραφή ενημέρωσης.");
            // Called only for its check; the signed text uses m.url exactly as received, not the
            // parsed Uri.
            Https(m.url);
            // Example: version "1.2.0", size 1048576 and an upper-case hash give
            // "NudgeLink-update-v1\n1.2.0\n<url>\n1048576\n<hash in lower case>\n", with a newline
            // after every field.
            string text = "NudgeLink-update-v1\n" + m.version + "\n" + m.url + "\n" +
                m.size.ToString(CultureInfo.InvariantCulture) + "\n" +
                m.sha256.ToLowerInvariant() + "\n";
            return Encoding.UTF8.GetBytes(text);
        }

        public static UpdateManifest Parse(string json)
        {
            if (json == null || Encoding.UTF8.GetByteCount(json) > 65536)
                throw new InvalidDataException("Πολύ μεγάλη περιγραφή ενημέρωσης.");
            var s = new JavaScriptSerializer { MaxJsonLength = 65536 };
            var result = s.Deserialize<UpdateManifest>(json);
            Verify(result);
            return result;
        }

        public static void Verify(UpdateManifest m)
        {
            // Canonical runs first, so a malformed manifest fails with InvalidDataException before
            // any key is loaded.
            var data = Canonical(m);
            if (String.IsNullOrEmpty(m.signature) || m.signature.Length > 1024)
                throw new CryptographicException("Λείπει η υπογραφή της ενημέρωσης.");
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(UpdateTrust.PublicKey);
                // Checks a PKCS#1 v1.5 signature over the SHA-256 of the canonical bytes; a
                // signature that is not valid Base64 throws FormatException instead.
                if (!rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(m.signature)))
                    throw new CryptographicException(
                        "Η ενημέρωση δεν έχει έγκυρη υπογραφή NudgeLink.");
            }
        }

        public static string Hash(string path)
        {
            using (var stream = File.OpenRead(path))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        public static void VerifyFile(UpdateManifest m, string path)
        {
            Verify(m);
            var file = new FileInfo(path);
            // Size is compared first, so a short or oversized file fails without being hashed.
            if (file.Length != m.size || !String.Equals(Hash(path), m.sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Το αρχείο ενημέρωσης είναι ελλιπές ή αλλοιωμένο.");
            var name = AssemblyName.GetAssemblyName(path);
            // An assembly version has four parts, so a missing build or revision counts as 0:
            // "0.9.0" matches 0.9.0.0.
            var v = new Version(m.version);
            if (name.Name != "NudgeLink" || name.Version != new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0)))
                throw new InvalidDataException("Το αρχείο δεν αντιστοιχεί στην έκδοση NudgeLink.");
        }
    }
}
