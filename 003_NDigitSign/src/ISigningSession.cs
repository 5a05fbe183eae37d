using System;
using System.Runtime.InteropServices;
using Jaldelio.NCryptoki;
using Jaldelio.NDigitSign;

/// <summary>
/// PKCS11CSP interface.
/// </summary>
[System.Runtime.InteropServices.Guid("CDEFF31F-3110-4827-B2FA-AF978EEB68B7")]
internal interface ISigningSession {
  /// <summary>
  /// Sets the license information.
  /// </summary>
  void SetLicenseInfo(string key, string key1);
  /// <summary>
  /// Gets available slots, and opens session to the first one.
  /// </summary>
  /// <param name="sessionState">State of the session. PINs a shared between sessions which are in same state. </param>
  void OpenSession(int sessionState);

  /// <summary>
  /// Closes session.
  /// </summary>
  void CloseSession();

  /// <summary>
  /// Logins token, using given password.
  /// </summary>
  /// <param name="pin">Token's password.</param>
  void Login(string pin);

  /// <summary>
  /// Logouts from the session.
  /// </summary>    
  void Logout();  

  /// <summary>
  /// Signs data.
  /// </summary>
  /// <param name="data">Data, which will be signed.</param>
  /// <param name="selector">Object used to select certificate.</param>
  SignedDocument Sign(byte[] data, ICertificateSelector selector);
}
