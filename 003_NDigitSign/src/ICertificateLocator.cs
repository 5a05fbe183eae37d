using System;
using System.Runtime.InteropServices;
using Jaldelio.NCryptoki;
using Jaldelio.NDigitSign;

/// <summary>
/// This interface represents certificate store.
/// </summary>
[System.Runtime.InteropServices.Guid("6EA9A8FB-BFCB-4ccd-9F07-92A9245173FA")]
internal interface ICertificateLocator {
  CertificateInfo LocateCertificate(Session session);
}
