/*
 * Public COM-identified contract that picks the certificate a signing session's Sign call will
 * use.
 */
using System;

using Jaldelio.NCryptoki;

namespace Jaldelio.NDigitSign {  
  [System.Runtime.InteropServices.Guid("A87668CB-7CFD-4de7-B399-B00732FE4D13")]
  public interface ICertificateSelector {
    CertificateInfo Select(Session session);
  }
}
