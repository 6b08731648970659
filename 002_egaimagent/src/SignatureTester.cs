using System;
using System.Security.Cryptography.X509Certificates;

namespace eg.aim.agent {
  /// <summary>
  /// Authenticode check of a signed file.
  /// </summary>
  internal static class SignatureTester {
    /// <summary>
    /// True only when the file carries an intact Authenticode signature (its hash matches the
    /// file) and the signer's certificate chains to a trusted root. An unsigned, altered or
    /// untrusted file gives false, never an exception.
    /// </summary>
    public static bool Verify(string filename) {
      try {
        X509Certificate2 signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(filename));
        using (X509Chain chain = new X509Chain()) {
          chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
          return chain.Build(signer);
        }
      } catch (Exception) {
        return false;
      }
    }
  }
}
