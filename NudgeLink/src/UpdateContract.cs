/*
 * Checks every update manifest and candidate file: an HTTPS address rule, a fixed byte layout of
 * the manifest fields that an embedded RSA public key must have signed with SHA-256, and a file
 * check against the signed size, hash, name and version. Parse calls Verify, Verify calls
 * Canonical, and Canonical calls Https on the URL, so a manifest returned by Parse has passed
 * every field rule and the signature check.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace NudgeLink {
 /// <summary>
 /// Field names are lower case to match the JSON keys the serializer reads and writes; signature
 /// itself is not part of the signed bytes.
 /// </summary>
 public class UpdateManifest{
  public string version;
  public string url,sha256,signature;
  public long size;
 }
 public static class UpdateContract{
  /// <summary>
  /// 32 × 1024 × 1024 = 33,554,432 bytes, the largest size Canonical accepts.
  /// </summary>
  public const long MaximumSize=32*1024*1024;
  public static Version Current{get{return Assembly.GetExecutingAssembly().GetName().Version;}}
  /// <summary>
  /// Throws InvalidDataException on blank input, more than 2048 characters, any control character,
  /// a relative URI, a scheme other than https, user info, a fragment or a loopback host; otherwise
  /// returns the parsed Uri.
  /// </summary>
  public static Uri Https(string value){Uri u;if(String.IsNullOrWhiteSpace(value)||value.Length>2048||value.Any(char.IsControl)||!Uri.TryCreate(value,UriKind.Absolute,out u)||u.Scheme!="https"||!String.IsNullOrEmpty(u.UserInfo)||!String.IsNullOrEmpty(u.Fragment)||u.IsLoopback)throw new InvalidDataException("Χρειάζεται έγκυρη δημόσια διεύθυνση HTTPS.");return u;}
  /// <summary>
  /// The signed text is a fixed header line followed by version, url, size in invariant digits and
  /// the hash in lower case, each ending in a newline, so size 1048576 is always written as 1048576
  /// whatever the culture; changing order or separators makes previously signed manifests fail
  /// Verify.
  /// </summary>
  public static byte[] Canonical(UpdateManifest m){Version v;if(m==null||!Version.TryParse(m.version,out v)||v.Major<0||m.size<1||m.size>MaximumSize||m.sha256==null||m.sha256.Length!=64||!m.sha256.All(Uri.IsHexDigit))throw new InvalidDataException("Μη έγκυρη περιγραφή ενημέρωσης.");Https(m.url);return Encoding.UTF8.GetBytes("NudgeLink-update-v1\n"+m.version+"\n"+m.url+"\n"+m.size.ToString(CultureInfo.InvariantCulture)+"\n"+m.sha256.ToLowerInvariant()+"\n");}
  public static UpdateManifest Parse(string json){if(json==null||Encoding.UTF8.GetByteCount(json)>65536)throw new InvalidDataException("Πολύ μεγάλη περιγραφή ενημέρωσης.");var result=new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=65536}.Deserialize<UpdateManifest>(json);Verify(result);return result;}
  /// <summary>
  /// Malformed Base64 throws FormatException from Convert; PersistKeyInCsp false keeps the loaded
  /// public key out of the persistent key container.
  /// </summary>
  public static void Verify(UpdateManifest m){var data=Canonical(m);if(String.IsNullOrEmpty(m.signature)||m.signature.Length>1024)throw new CryptographicException("Λείπει η υπογραφή της ενημέρωσης.");using(var rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString("<RSAKeyValue><Modulus>3bBNX6Xg7d5qy8VvxHltyX6aBtghW0l5U0c+W9dw37Dthv7MhTbk94/qr8tPETub9+MO0VpP3XCi+87z6nO/haJ7UH6tMbfxABQfscUIP+W2dHw+KktF9uJH1llGEGYxTDzZ0a5hgKhfyT7FPx+bwhc0nfvKjHIlo3iuIQG85JfOBHlBzBQs4+dIRtyD/arcOADUXMQjLSnRXY4VoLNT8i/mmdlACJLSB5J5Mih35an7UkG+ssNIgLgrFY/me/OY6NCpPlxXH2gckWIoEBQdxF9BMBq8xtrqeiwtl1Sf+/ctWOXErq4IGgrJ9TPDbv6A8Ii46fEJsrowgevYldq8OytEbA8h/MxTRqpgl0KpKS2rPNZyKf+z8qrTcdQJdqC6nQEwXIFU50Ld9EJfcUycbEpK7bFyO6hh8P/2GERM+sfW/tE91Nx8YMck+7P61GUE1FHtNF+aSMa/4tTMCyr7oherGoUErSPP3vJ+UXNKY7o/avRqE8co/4pWEaU1OoRh</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");if(!rsa.VerifyData(data,CryptoConfig.MapNameToOID("SHA256"),Convert.FromBase64String(m.signature)))throw new CryptographicException("Η ενημέρωση δεν έχει έγκυρη υπογραφή NudgeLink.");}}
  /// <summary>
  /// BitConverter yields "AB-01-…", so removing the dashes and lowering the letters gives 64 hex
  /// characters such as "ab01…".
  /// </summary>
  public static string Hash(string path){using(var file=File.OpenRead(path))using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(file)).Replace("-",String.Empty).ToLowerInvariant();}
  /// <summary>
  /// Checks exact length and hash first. GetAssemblyName then throws for non-assemblies, and the
  /// name and version must match exactly. An assembly version has four parts, so a manifest's
  /// missing build or revision counts as 0: "0.9.0" matches 0.9.0.0.
  /// </summary>
  public static void VerifyFile(UpdateManifest m,string path){Verify(m);if(new FileInfo(path).Length!=m.size||!String.Equals(Hash(path),m.sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Το αρχείο ενημέρωσης είναι ελλιπές ή αλλοιωμένο.");AssemblyName name=AssemblyName.GetAssemblyName(path);Version v=new Version(m.version);if(name.Name!="NudgeLink"||name.Version!=new Version(v.Major,v.Minor,Math.Max(v.Build,0),Math.Max(v.Revision,0)))throw new InvalidDataException("Το αρχείο δεν αντιστοιχεί στην έκδοση NudgeLink.");}
 }
}
