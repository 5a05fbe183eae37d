using Jaldelio.NCryptoki;

namespace Jaldelio.NDigitSign {
  /// <summary>
  /// Status of revocation.
  /// </summary>
  public enum RevocationStatus {
    /// <summary>
    /// Certificate is not revoked.
    /// </summary>
    Good,
    /// <summary>
    /// Certificate is revoked.
    /// </summary>
    Revoked,
    /// <summary>
    /// Unknown certificate status.
    /// </summary>
    Unknown
  }
}
