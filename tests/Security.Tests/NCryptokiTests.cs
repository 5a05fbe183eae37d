/*
 * Exercises the PKCS#11 wrapper against the soft token module: loading and initializing the
 * library, slot, token and mechanism information, sessions and login, object import, search,
 * creation, copy and destruction, signing, error codes and both logging paths. Most tests open the
 * library through SoftToken.Open, work inside try, and call Finalize then Detach in finally, so
 * the next test can initialize it again. NCryptokiModuleTests.T builds attribute templates and
 * Code pulls the code out of a thrown CryptokiException; NCryptokiObjectTests forwards to both.
 * Many calls report failure as a returned code rather than an exception, so each assertion checks
 * whichever form that call uses.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Jaldelio.NCryptoki;
using Xunit;
using X509 = System.Security.Cryptography.X509Certificates.X509Certificate2;

public class NCryptokiModuleTests
{
    /// <summary>
    /// Builds a template from alternating type and value arguments: each even position is cast to
    /// int as the attribute type and the next item is its value, so T(CKA.ID, id) yields one
    /// attribute. An odd argument count makes pairs[i + 1] run past the end and throw
    /// IndexOutOfRangeException; no arguments give an empty collection.
    /// </summary>
    internal static CryptokiCollection T(params object[] pairs)
    {
        CryptokiCollection t = new CryptokiCollection();
        for (int i = 0; i < pairs.Length; i += 2)
            t.Add(new ObjectAttribute((int)pairs[i], pairs[i + 1]));
        return t;
    }

    /// <summary>
    /// Requires the action to throw exactly CryptokiException (a derived type fails Assert.Throws)
    /// and returns the PKCS#11 code it carries, so thrown failures compare against the same CKR_
    /// constants as returned codes.
    /// </summary>
    internal static int Code(Action action)
    {
        return Assert.Throws<CryptokiException>(() => action()).ErrorCode;
    }

    [Fact]
    public void AttachInitializeInfoFinalizeDetach()
    {
        // The constructor only loads the module; Initialize(true) must then succeed, and a second
        // Initialize reports already-initialized as a return value instead of throwing.
        Cryptoki c = new Cryptoki(SoftToken.Module);
        Assert.Equal(CryptokiException.CKR_OK, c.Initialize(true));
        try
        {
            Assert.Equal(CryptokiException.CKR_CRYPTOKI_ALREADY_INITIALIZED, c.Initialize());
            CryptokiInfo info = c.Info;
            Assert.Equal("SoftHSM", info.ManufacturerID);
            Assert.Equal("Implementation of PKCS11", info.LibDescription);
            Assert.Matches(@"^2\.\d+$", info.Version);
            Assert.Matches(@"^\d+\.\d+$", info.LibVersion);
        }
        finally
        {
            // Finalize sits in finally so a failed info assertion still leaves the library
            // uninitialized for later tests; after it, a second Finalize reports not-initialized
            // and Detach unloads the module.
            Assert.Equal(CryptokiException.CKR_OK, c.Finalize());
        }
        Assert.Equal(CryptokiException.CKR_CRYPTOKI_NOT_INITIALIZED, c.Finalize());
        Assert.Equal(CryptokiException.CKR_OK, c.Detach());
        // A path that cannot be loaded fails in the constructor itself, as a thrown internal
        // error.
        Assert.Equal(CryptokiException.CKR_INTERNAL_PKCS11_ERROR, Code(() => new Cryptoki("/nonexistent/libnone.so")));
    }

    [Fact]
    public void SlotsActiveSlotsAndSlotEvents()
    {
        Cryptoki c = SoftToken.Open();
        try
        {
            SlotList all = c.Slots, active = c.ActiveSlots;
            Slot slot = SoftToken.Slot(c);
            // At least two slots must be active, and never more than Slots lists.
            Assert.InRange(active.Count, 2, all.Count);
            Assert.Contains(slot.SlotID, all.Cast<Slot>().Select(s => s.SlotID));
            Assert.Equal(slot.SlotID, all.GetSlot(slot.SlotID).SlotID);
            // XOR with a nonzero mask always changes the ID, e.g. 0x12345678 becomes 0x1D3B5977,
            // so the lookup misses and GetSlot returns null rather than throwing.
            Assert.Null(all.GetSlot(slot.SlotID ^ 0x0F0F0F0F));
            SlotInfo info = slot.Info;
            Assert.Equal("SoftHSM project", info.ManufacturerID);
            // The description holds the ID in lowercase hex without padding, and ToString returns
            // the same text.
            Assert.Equal("SoftHSM slot ID 0x" + slot.SlotID.ToString("x"), info.Description);
            Assert.Equal(info.Description, slot.ToString());
            // Masking with the flag and comparing to it checks that this bit is set while ignoring
            // all others.
            Assert.Equal(SlotInfo.CKF_TOKEN_PRESENT, info.Flags & SlotInfo.CKF_TOKEN_PRESENT);
            Assert.Matches(@"^\d+\.\d+$", info.FirmwareVersion);
            // With CKF_DONT_BLOCK and nothing pending, the wait throws NO_EVENT instead of
            // returning.
            Assert.Equal(CryptokiException.CKR_NO_EVENT, Code(() => c.WaitForSlotEvent(Cryptoki.CKF_DONT_BLOCK)));
        }
        finally
        {
            c.Finalize();
            c.Detach();
        }
    }

    [Fact]
    public void TokenInfoMechanismListAndMechanismInfo()
    {
        Cryptoki c = SoftToken.Open();
        try
        {
            Token token = SoftToken.Slot(c).Token;
            TokenInfo info = token.Info;
            Assert.Equal(SoftToken.Label, info.Label);
            Assert.Equal("SoftHSM project", info.ManufacturerID);
            Assert.Equal("SoftHSM v2", info.Model);
            Assert.Matches("^[0-9a-f]{16}$", info.SerialNumber);
            // CKF_RNG | CKF_LOGIN_REQUIRED | CKF_USER_PIN_INITIALIZED | CKF_TOKEN_INITIALIZED
            Assert.Equal(0x40D, info.Flags & 0x40D);
            Assert.Equal(4, info.MinPINLen);
            Assert.Equal(255, info.MaxPINLen);
            // -1 is the unavailable-information value, here reported for public memory.
            Assert.Equal(-1, info.TotalPublicMemory);
            Assert.Equal(16, info.UTCTime.Length);

            MechanismList mechanisms = token.MechanismList;
            Assert.True(mechanisms.Count > 10);
            // FindMechanism returns null for a type not in the list, as the 0x7FFFFF00 probe below
            // shows.
            MechanismInfo sha256Rsa = mechanisms.FindMechanism(0x40);
            Assert.Equal(0x40, sha256Rsa.Type);
            // Argument order is value, low, high: 2048 must fall within the mechanism's supported
            // key sizes.
            Assert.InRange(2048, sha256Rsa.MinKeySize, sha256Rsa.MaxKeySize);
            Assert.Equal(0x800, sha256Rsa.Flags & 0x800); // CKF_SIGN
            // Unlike the masked checks, AES-CBC flags must equal exactly these two bits, so any
            // extra capability fails.
            Assert.Equal(0x300, mechanisms.FindMechanism(0x1081).Flags); // CKM_AES_CBC: CKF_ENCRYPT | CKF_DECRYPT
            Assert.Null(mechanisms.FindMechanism(0x7FFFFF00));
        }
        finally
        {
            c.Finalize();
            c.Detach();
        }
    }

    [Fact]
    public void SessionLoginLogoutClose()
    {
        Cryptoki c = SoftToken.Open();
        try
        {
            Token token = SoftToken.Slot(c).Token;
            // Without the serial flag the open is refused by a thrown exception; only flags
            // including CKF_SERIAL_SESSION succeed.
            Assert.Equal(CryptokiException.CKR_SESSION_PARALLEL_NOT_SUPPORTED, Code(() => token.OpenSession(Session.CKF_RW_SESSION)));
            Session s = token.OpenSession(Session.CKF_SERIAL_SESSION | Session.CKF_RW_SESSION);
            Assert.Same(token, s.Token);
            Assert.Equal(token.Slot.SlotID, s.Info.SlotID);
            Assert.Equal(2, s.Info.State); // CKS_RW_PUBLIC_SESSION
            // Login returns codes: a wrong PIN leaves the session public, the right one moves it
            // to state 3, and repeating it reports already logged in.
            Assert.Equal(CryptokiException.CKR_PIN_INCORRECT, s.Login(Session.CKU_USER, "0000"));
            Assert.Equal(CryptokiException.CKR_OK, s.Login(Session.CKU_USER, SoftToken.Pin));
            Assert.Equal(3, s.Info.State); // CKS_RW_USER_FUNCTIONS
            Assert.Equal(CryptokiException.CKR_USER_ALREADY_LOGGED_IN, s.Login(Session.CKU_USER, SoftToken.Pin));
            Assert.Equal(CryptokiException.CKR_OK, s.Logout());
            Assert.Equal(CryptokiException.CKR_OK, s.Close());
            // After Close the handle is invalid, so reading Info throws; ToString only forces the
            // read.
            Assert.Equal(CryptokiException.CKR_SESSION_HANDLE_INVALID, Code(() => s.Info.ToString()));
        }
        finally
        {
            c.Finalize();
            c.Detach();
        }
    }

    [Fact]
    public void ExceptionCodesAndNames()
    {
        // 0xA0 is 160 in decimal, which is why the message ends in "Return value: 160"; HResult
        // carries the same code.
        CryptokiException e = new CryptokiException(CryptokiException.CKR_PIN_INCORRECT);
        Assert.Equal(0xA0, e.ErrorCode);
        Assert.Equal(0xA0, e.HResult);
        Assert.EndsWith("Return value: 160", e.Message);
        Assert.Equal("PIN_INCORRECT", e.ErrorString);
        Assert.Equal("OK", CryptokiException.GetErrorString(CryptokiException.CKR_OK));
        // 0x8FFFFFFD exceeds int.MaxValue, so unchecked turns it into a negative int that
        // GetErrorString still maps to a name.
        Assert.Equal("TRIAL_EXPIRED", CryptokiException.GetErrorString(unchecked((int)0x8FFFFFFD)));
    }

    [Fact]
    public void LogWriterFlushesQueuedLinesToDatedFile()
    {
        // LogWriter is set up through static properties, so these settings stay in force for
        // anything else in the process that logs.
        LogWriter.LogDir = SoftToken.Dir + "/";
        LogWriter.LogFile = "queue.log";
        LogWriter.MaxLogAge = 3600;
        LogWriter.QueueSize = 3;
        // The name joins the directory, the local date as yyyyMMdd, a dot and LogFile, giving
        // <dir>/yyyyMMdd.queue.log.
        string file = LogWriter.LogDir + DateTime.Now.ToString("yyyyMMdd") + ".queue.log";
        LogWriter.Log("one");
        LogWriter.Log("two");
        // With QueueSize 3 the first two lines stay queued and no file exists yet; the third fills
        // the queue and flushes all three in order.
        Assert.False(File.Exists(file));
        LogWriter.Log("three");
        string[] lines = File.ReadAllLines(file);
        Assert.Equal(3, lines.Length);
        Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\]: one$", lines[0]);
        Assert.EndsWith("]: three", lines[2]);
    }
}

public class NCryptokiObjectTests
{
    /// <summary>
    /// Key and certificate are made once by the static constructor and shared by every test in the
    /// class that imports them.
    /// </summary>
    static readonly RSAParameters key;
    static readonly byte[] cert;

    static NCryptokiObjectTests()
    {
        cert = SoftToken.MakeCertificate("/CN=NCryptoki", out key);
    }

    static CryptokiCollection T(params object[] pairs)
    {
        return NCryptokiModuleTests.T(pairs);
    }

    static int Code(Action action)
    {
        return NCryptokiModuleTests.Code(action);
    }

    [Fact]
    public void ImportedKeysAndCertificateAreFoundAsTypedObjects()
    {
        Cryptoki c = SoftToken.Open();
        try
        {
            Session s = SoftToken.Login(c);
            byte[] id = Guid.NewGuid().ToByteArray();
            // Import stores private key, public key and certificate under one fresh GUID ID, so
            // searching by that ID finds exactly three typed objects.
            PrivateKey created = SoftToken.Import(s, id, "pair", key, cert);
            CryptokiCollection found = s.Objects.Find(T(CKA.ID, id), 10);
            Assert.Equal(3, found.Count);
            X509Certificate xc = found.OfType<X509Certificate>().Single();
            RSAPublicKey pub = found.OfType<RSAPublicKey>().Single();
            RSAPrivateKey pri = found.OfType<RSAPrivateKey>().Single();
            Assert.Equal(created.Handle, pri.Handle);
            // Without a maximum, Find returns a single object, or null when nothing matches.
            Assert.Equal(pri.Handle, s.Objects.Find(T(CKA.CLASS, CryptokiObject.CKO_PRIVATE_KEY, CKA.ID, id)).Handle);
            Assert.Null(s.Objects.Find(T(CKA.ID, new byte[] { 0 })));

            X509 x = new X509(cert);
            Assert.Equal(cert, xc.CertificateValue);
            Assert.Equal(x.SubjectName.RawData, xc.Subject);
            Assert.Equal(x.IssuerName.RawData, xc.Issuer);
            // GetSerialNumber gives the serial least significant byte first, so it is reversed
            // before comparing with the token attribute past its first two bytes.
            Assert.Equal(x.GetSerialNumber().Reverse(), xc.SerialNumber.Skip(2));
            Assert.Equal(id, xc.ID);
            Assert.Equal("CERTIFICATE", xc.ClassName);
            Assert.Equal("X_509", xc.CertificateTypeName);
            Assert.Equal("X_509 - pair", xc.ToString());

            Assert.Equal("PUBLIC_KEY", pub.ClassName);
            Assert.Equal("RSA", pub.KeyTypeName);
            Assert.Equal(2048, pub.ModulusBits);
            Assert.Equal(key.Modulus, pub.Modulus);
            Assert.Equal(key.Exponent, pub.PublicExponent);

            Assert.Equal("PRIVATE_KEY", pri.ClassName);
            Assert.Equal(Key.CKK_RSA, pri.KeyType);
            Assert.Equal("RSA Key: pair", pri.ToString());
            Assert.Equal(key.Modulus, pri.Modulus);
            Assert.Equal(id, pri.ID);
            // Local is false because the key was imported rather than generated on the token; an
            // unset start date reads as an empty string.
            Assert.False(pri.Local);
            Assert.Equal("", pri.StartDate);
            // The private exponent is sensitive, so reading it throws instead of returning bytes.
            Assert.Equal(CryptokiException.CKR_ATTRIBUTE_SENSITIVE, Code(() => pri.Attributes.Get(CKA.PRIVATE_EXPONENT)));

            // private objects are hidden from a session that is not logged in
            Assert.Equal(CryptokiException.CKR_OK, s.Logout());
            // Once logged out the private key is hidden, leaving only the public key and the
            // certificate.
            Assert.Equal(2, s.Objects.Find(T(CKA.ID, id), 10).Count);
        }
        finally
        {
            c.Finalize();
            c.Detach();
        }
    }

    [Fact]
    public void DataObjectAttributesSizeCopyAndDestroy()
    {
        Cryptoki c = SoftToken.Open();
        try
        {
            Session s = SoftToken.Login(c);
            // TOKEN false makes this a session object; Create returns it already typed as Data.
            Data d = (Data)s.Objects.Create(T(CKA.CLASS, CryptokiObject.CKO_DATA, CKA.TOKEN, false, CKA.LABEL, "note",
                CKA.APPLICATION, "data test", CKA.VALUE, new byte[] { 1, 2, 3 }));
            Assert.Equal("DATA", d.ClassName);
            Assert.Equal(new byte[] { 1, 2, 3 }, d.DataValue);
            Assert.Equal("data test - note", d.ToString());
            Assert.False((bool)d.Attributes[CKA.TOKEN].AttributeValue);
            Assert.True((bool)d.Attributes[CKA.MODIFIABLE].AttributeValue);
            // Assigning through the indexer writes the attribute to the object, and Label reads
            // the new value back.
            d.Attributes[CKA.LABEL] = new ObjectAttribute(CKA.LABEL, "renamed");
            Assert.Equal("renamed", d.Label);
            Assert.Equal(-1, d.Size); // CK_UNAVAILABLE_INFORMATION

            // Copy duplicates the object with the template's attributes overriding, so the copy
            // gets a new handle and label but keeps VALUE.
            CryptokiObject copy = d.Copy(T(CKA.LABEL, "copy"));
            Assert.NotEqual(d.Handle, copy.Handle);
            Assert.Equal("copy", copy.Attributes[CKA.LABEL].AttributeValue);
            Assert.Equal(new byte[] { 1, 2, 3 }, copy.Attributes[CKA.VALUE].AttributeValue);
            Assert.Equal(2, s.Objects.Find(T(CKA.APPLICATION, "data test"), 10).Count);
            // Destroy reports a repeated attempt as a returned code, while reading Size of the
            // destroyed object throws.
            Assert.Equal(CryptokiException.CKR_OK, s.Objects.Destroy(copy));
            Assert.Equal(CryptokiException.CKR_OBJECT_HANDLE_INVALID, s.Objects.Destroy(copy));
            Assert.Equal(CryptokiException.CKR_OBJECT_HANDLE_INVALID, Code(() => copy.Size.ToString()));
            Assert.Single(s.Objects.Find(T(CKA.APPLICATION, "data test"), 10));

            Assert.Equal(CryptokiException.CKR_ATTRIBUTE_TYPE_INVALID, Code(() => d.Attributes.Get(CKA.MODULUS)));
            Assert.Equal(CryptokiException.CKR_ATTRIBUTE_READ_ONLY, Code(() => d.Attributes[CKA.CLASS] = new ObjectAttribute(CKA.CLASS, CryptokiObject.CKO_SECRET_KEY)));
            // A certificate template without its value is rejected as incomplete.
            Assert.Equal(CryptokiException.CKR_TEMPLATE_INCOMPLETE, Code(() => s.Objects.Create(T(CKA.CLASS, CryptokiObject.CKO_CERTIFICATE, CKA.CERTIFICATE_TYPE, Certificate.CKC_X_509))));
        }
        finally
        {
            c.Finalize();
            c.Detach();
        }
    }

    [Fact]
    public void SignsWithSha256RsaPkcsAndRsaPkcs()
    {
        Cryptoki c = SoftToken.Open();
        try
        {
            Session s = SoftToken.Login(c);
            PrivateKey k = SoftToken.Import(s, Guid.NewGuid().ToByteArray(), "signer", key, cert);
            // The public key comes from the certificate itself, so verification doesn't go through
            // the token.
            RSACryptoServiceProvider pub = (RSACryptoServiceProvider)new X509(cert).PublicKey.Key;
            byte[] data = Encoding.ASCII.GetBytes("data to sign");

            Assert.Equal(CryptokiException.CKR_OK, s.SignInit(new Mechanism(0x40, null), k)); // CKM_SHA256_RSA_PKCS
            Assert.True(pub.VerifyData(data, "SHA256", s.Sign(data)));
            // Sign ends the operation SignInit started; signing again without a new SignInit
            // throws.
            Assert.Equal(CryptokiException.CKR_OPERATION_NOT_INITIALIZED, Code(() => s.Sign(data)));

            // Raw RSA_PKCS signs exactly the bytes it gets, so this fixed prefix is put before the
            // SHA-256 hash; the result must then verify as an ordinary SHA-256 signature over the
            // data.
            byte[] digestInfo = new byte[] { 0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20 }
                .Concat(SHA256.Create().ComputeHash(data)).ToArray();
            Assert.Equal(CryptokiException.CKR_OK, s.SignInit(Mechanism.RSA_PKCS, k));
            Assert.True(pub.VerifyData(data, "SHA256", s.Sign(digestInfo)));

            // An unknown mechanism is reported through SignInit's return code.
            Assert.Equal(CryptokiException.CKR_MECHANISM_INVALID, s.SignInit(new Mechanism(0x7FFFFF00, null), k));
        }
        finally
        {
            c.Finalize();
            c.Detach();
        }
    }

    [Fact]
    public void SetLogFileWritesTheTraceOfFindCalls()
    {
        string log = Path.Combine(SoftToken.Dir, "trace.log");
        // SetLogFile adds a trace listener, which the next line takes to be the last one
        // registered.
        Cryptoki.SetLogFile(log);
        TraceListener listener = Trace.Listeners[Trace.Listeners.Count - 1];
        Cryptoki c = SoftToken.Open();
        try
        {
            Session s = SoftToken.Slot(c).Token.OpenSession(Session.CKF_SERIAL_SESSION);
            s.Objects.Find(T(CKA.LABEL, "nothing"), 5);
        }
        finally
        {
            c.Finalize();
            c.Detach();
            // Removing and closing the listener flushes and releases the file before it is read,
            // and stops later tests writing into it.
            Trace.Listeners.Remove(listener);
            listener.Close();
        }
        string text = File.ReadAllText(log);
        Assert.Contains("C_FindObjectsInit entering", text);
        // Both find calls return 0, i.e. CKR_OK, even though nothing matched.
        Assert.Contains("C_FindObjects returning 0", text);
        Assert.Contains("C_FindObjectsFinal returning 0", text);
    }
}
