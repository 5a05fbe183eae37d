/*
 * Declares a COM-identified contract that returns certificate information for an open token
 * session.
 */
using System;
using Jaldelio.NCryptoki;
using Jaldelio.NDigitSign;

[System.Runtime.InteropServices.Guid("4233499D-7E6C-4058-B80E-2AEF6EC08F31")]
internal interface ICertificateResolver {
  CertificateInfo ResolveCertificate(Session session);
}
