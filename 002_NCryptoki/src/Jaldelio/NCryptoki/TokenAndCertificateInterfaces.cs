namespace Jaldelio.NCryptoki
{
    using System;
    using System.Runtime.InteropServices;

    using Jaldelio.NCryptoki.Native;

    /// <summary>
    ///   Describes a PKCS#11 cryptographic token.
    /// </summary>
    [Guid("2D4D771B-328C-4243-A4E6-DD81A86FF6F9")]
    public interface IToken
    {
        /// <summary>
        ///   Token-specific information.
        /// </summary>
        TokenInfo Info { get; }
        /// <summary>
        ///   Describes the PKCS#11 mechanisms the PKCS#11 token supports.
        /// </summary>
        MechanismList MechanismList { get; }
        /// <summary>
        ///   Opens a PKCS#11 session.
        /// </summary>
        Session OpenSession(int flags);
        /// <summary>
        ///   Represents the <see cref="Slot"/> this token
        ///   belongs to.
        /// </summary>
        Slot Slot { get; }
    }

    /// <summary>
    ///   Describes token-specific information.
    /// </summary>
    /// <threadsafety static="true" instance="true" />
    [Guid("A4C486E3-E221-4416-B152-8943BDDBFC3C")]
    public interface ITokenInfo
    {
        /// <summary>
        ///   Token firmware version.
        /// </summary>
        string FirmwareVersion { get; set; }
        /// <summary>
        ///   Token state flags.
        /// </summary>
        int Flags { get; set; }
        /// <summary>
        ///   Number of free bytes for private objects on the token.
        /// </summary>
        int FreePrivateMemory { get; set; }
        /// <summary>
        ///   Number of free bytes for public objects on the token.
        /// </summary>
        int FreePublicMemory { get; set; }
        /// <summary>
        ///   Token hardware version.
        /// </summary>
        string HardwareVersion { get; set; }
        /// <summary>
        ///   Label for the token.
        /// </summary>
        string Label { get; set; }
        /// <summary>
        ///   ID of the device manufacturer.
        /// </summary>
        string ManufacturerID { get; set; }
        /// <summary>
        ///   Maximal supported length (in bytes) of PIN.
        /// </summary>
        int MaxPINLen { get; set; }
        /// <summary>
        ///   Maximum number of read-write sessions supported.
        /// </summary>
        int MaxRWSessionCount { get; set; }
        /// <summary>
        ///   Maximum number of sessions supported.
        /// </summary>		
        int MaxSessionCount { get; set; }
        /// <summary>
        ///   Minimum length (in bytes) of PIN.
        /// </summary>		
        int MinPINLen { get; set; }
        /// <summary>
        ///   Model of the token.
        /// </summary>		
        string Model { get; set; }
        /// <summary>
        ///   Current number of read-write sessions.
        /// </summary>		
        int RWSessionCount { get; set; }
        /// <summary>
        ///   Serial number of the token.
        /// </summary>		
        string SerialNumber { get; set; }
        /// <summary>
        ///   Current number of sessions.
        /// </summary>		
        int SessionCount { get; set; }
        /// <summary>
        ///   Total number of bytes of private memory on the token.
        /// </summary>
        int TotalPrivateMemory { get; set; }
        /// <summary>
        ///   Total number of bytes of public memory on the token.
        /// </summary>		
        int TotalPublicMemory { get; set; }
        /// <summary>
        ///   Current time as a character-string of length 16, in the
        ///   format YYYYMMDDhhmmss00. 
        ///   (See http://www.cryptsoft.com/pkcs11doc/STANDARD/general.htm for more information)
        /// </summary>		
        string UTCTime { get; set; }
    }

    /// <summary>
    ///   Describes a PKCS#11 X509 attribute certificate.
    /// </summary>
    [Guid("3321CAA1-F936-479f-AD58-F7084C4A030C")]
    public interface IX509AttributeCertificate
    {
        /// <summary>
        ///   DER-encoding of the attribute certificate's issuer 
        ///   field. 
        /// </summary>
        byte[] ACIssuer { get; }
        /// <summary>
        ///   DER-encoding of the attribute certificate's
        ///   subject's attribute type. DER-BER of a 
        ///   sequence of AttCertAttribute objects.
        /// </summary>
        byte[] AttributeTypes { get; }
        /// <summary>
        ///   DER-encoding of the attribute certificate's subject field
        ///   This is intended to be used for indexing/searching for
        ///   the corresponding object. 
        /// </summary>
        byte[] Owner { get; }
    }
    
    /// <summary>
    ///   Describes a PKCS#11 X509 certificate.
    /// </summary>
    [Guid("6761A1A6-2798-427a-882A-35C1D7006F2D")]
    public interface IX509Certificate
    {
        /// <summary>
        ///   Key Identifier
        /// </summary>
        byte[] ID { get; }
        /// <summary>
        ///   DER-encoding of certificate issuer name. Further
        ///   information in PKCS#11 Book 2.
        /// </summary>
        byte[] Issuer { get; }
        /// <summary>
        ///   DER-encoding of certificate subject name. Further
        ///   information in PKCS#11 Book 2.
        /// </summary>
        byte[] Subject { get; }
    }
}
