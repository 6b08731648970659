using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace eg.aim.agent {
  /// <summary>
  /// Authenticode check of a signed PE file, such as an installer package.
  /// </summary>
  internal static class SignatureTester {
    private const int PE_SIGNATURE = 0x4550;
    private const int PE32_PLUS_MAGIC = 0x20b;
    private const int CERTIFICATE_TABLE_DIRECTORY = 4;
    private const int WIN_CERT_TYPE_PKCS_SIGNED_DATA = 2;

    /// <summary>
    /// True only when the file carries an Authenticode signature that is intact (it verifies, and
    /// the digest it signs is the file's) and whose signer chains to a trusted root. An unsigned,
    /// altered or untrusted file gives false, never an exception.
    /// </summary>
    public static bool Verify(string filename) {
      try {
        byte[] file = File.ReadAllBytes(filename);
        int pe = BitConverter.ToInt32(file, 0x3c);
        int optionalHeader = pe + 24;
        int checksum = optionalHeader + 64;
        int directories = optionalHeader + (BitConverter.ToUInt16(file, optionalHeader) == PE32_PLUS_MAGIC ? 112 : 96);
        int certificateEntry = directories + CERTIFICATE_TABLE_DIRECTORY * 8;
        int table = BitConverter.ToInt32(file, certificateEntry);
        int tableSize = BitConverter.ToInt32(file, certificateEntry + 4);
        if (BitConverter.ToInt32(file, pe) != PE_SIGNATURE || tableSize < 8 || table < certificateEntry + 8
            || table > file.Length - tableSize || BitConverter.ToUInt16(file, table + 6) != WIN_CERT_TYPE_PKCS_SIGNED_DATA) {
          return false;
        }

        SignedCms signedData = new SignedCms();
        signedData.Decode(file.Skip(table + 8).Take(BitConverter.ToInt32(file, table) - 8).ToArray());
        // Throws unless the signature over the signed content (which holds the file's digest) verifies.
        signedData.CheckSignature(true);
        SignerInfo signer = signedData.SignerInfos[0];

        using (HashAlgorithm hash = HashAlgorithm.Create(signer.DigestAlgorithm.FriendlyName)) {
          // The Authenticode digest leaves out the checksum, the certificate table entry and the
          // certificate table itself.
          hash.TransformBlock(file, 0, checksum, null, 0);
          hash.TransformBlock(file, checksum + 4, certificateEntry - checksum - 4, null, 0);
          hash.TransformBlock(file, certificateEntry + 8, table - certificateEntry - 8, null, 0);
          hash.TransformFinalBlock(file, table + tableSize, file.Length - table - tableSize);
          // The signed content ends with the digest, the last field of its DigestInfo.
          byte[] content = signedData.ContentInfo.Content;
          if (!content.Skip(content.Length - hash.Hash.Length).SequenceEqual(hash.Hash)) {
            return false;
          }
        }

        using (X509Chain chain = new X509Chain()) {
          chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
          return chain.Build(signer.Certificate);
        }
      } catch (Exception) {
        return false;
      }
    }
  }
}
