/*
 * Declares a COM-identified internal contract that signs a byte array, given a session, a private
 * key and certificate information.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using Jaldelio.NCryptoki;
using Jaldelio.NDigitSign;

/// <summary>
/// This interface represents signer.
/// </summary>
[System.Runtime.InteropServices.Guid("705D7132-313E-42f5-A922-B64B82699F2E")]
internal interface IDigestSigner {
  /// <summary>
  /// Returns the signature bytes; their format is left to each implementation.
  /// </summary>
  byte[] Sign(byte[] data, Jaldelio.NCryptoki.Session session, Jaldelio.NCryptoki.PrivateKey privateKey, CertificateInfo certInfo);
}
