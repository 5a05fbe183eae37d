using System;
using System.Runtime.InteropServices;

/// <summary>
/// RFC3161-A Time-Stamp protocol client.
/// </summary>
[System.Runtime.InteropServices.Guid("E4218A8F-D97C-417b-8C64-27D144D0CAA4")]
internal interface ITimeStampService {
  byte[] GetTimeStampToken([In, MarshalAs(UnmanagedType.LPArray)] byte[] digest);
}
