using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Jaldelio.NCryptoki;
using X509 = System.Security.Cryptography.X509Certificates.X509Certificate2;

/// <summary>
/// A SoftHSM2 token behind the stand-in module stubs/pkcs11, made once per test process in a
/// temporary token directory (SOFTHSM2_CONF), and the import of a key pair with its certificate.
/// </summary>
public static class SoftToken
{
    public const string Label = "SecurityTests", Pin = "1234", SoPin = "5678";
    public static readonly string Module, Dir;

    static SoftToken()
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs")))
            root = Path.GetDirectoryName(root.TrimEnd('/'));
        Module = Path.Combine(root, "stubs", "pkcs11", "libpkcs11stub.so");
        Dir = Path.Combine(Path.GetTempPath(), "softtoken-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Dir, "tokens"));
        string conf = Path.Combine(Dir, "softhsm2.conf");
        File.WriteAllText(conf, "directories.tokendir = " + Path.Combine(Dir, "tokens") + "\nobjectstore.backend = file\n");
        Environment.SetEnvironmentVariable("SOFTHSM2_CONF", conf);
        EventHandler clean = delegate { if (Directory.Exists(Dir)) Directory.Delete(Dir, true); };
        AppDomain.CurrentDomain.DomainUnload += clean;
        AppDomain.CurrentDomain.ProcessExit += clean;
        Run("softhsm2-util", "--init-token --free --label " + Label + " --pin " + Pin + " --so-pin " + SoPin);
    }

    /// <summary>Runs a tool to its end (bounded) and fails on a nonzero exit code.</summary>
    public static void Run(string file, string args)
    {
        ProcessStartInfo info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, WorkingDirectory = Dir };
        info.EnvironmentVariables["SOFTHSM2_CONF"] = Path.Combine(Dir, "softhsm2.conf");
        using (Process p = Process.Start(info))
        {
            p.StandardOutput.ReadToEndAsync();
            System.Threading.Tasks.Task<string> err = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(60000)) { p.Kill(); throw new TimeoutException(file); }
            if (p.ExitCode != 0) throw new Exception(file + " " + args + ": " + err.Result);
        }
    }

    /// <summary>Attaches the module and initializes it; the caller calls Finalize and Detach.</summary>
    public static Cryptoki Open()
    {
        Cryptoki cryptoki = new Cryptoki(Module);
        int ret = cryptoki.Initialize();
        if (ret != CryptokiException.CKR_OK) throw new CryptokiException(ret);
        return cryptoki;
    }

    /// <summary>The slot holding the test token.</summary>
    public static Slot Slot(Cryptoki cryptoki)
    {
        foreach (Slot slot in cryptoki.ActiveSlots)
            if (slot.Token.Info.Label == Label) return slot;
        throw new InvalidOperationException("no token " + Label);
    }

    /// <summary>A read-write session on the test token, logged in as user.</summary>
    public static Session Login(Cryptoki cryptoki)
    {
        Session session = Slot(cryptoki).Token.OpenSession(Session.CKF_SERIAL_SESSION | Session.CKF_RW_SESSION);
        int ret = session.Login(Session.CKU_USER, Pin);
        if (ret != CryptokiException.CKR_OK) throw new CryptokiException(ret);
        return session;
    }

    /// <summary>Makes an RSA key and a self-signed certificate (DER) with openssl.</summary>
    public static byte[] MakeCertificate(string subject, out RSAParameters key)
    {
        string name = Guid.NewGuid().ToString("N");
        Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 3650 -subj " + subject + " -keyout " + name + ".pem -outform DER -out " + name + ".cer");
        Run("openssl", "rsa -in " + name + ".pem -traditional -outform DER -out " + name + ".key");
        List<byte[]> n = new List<byte[]>();
        byte[] der = File.ReadAllBytes(Path.Combine(Dir, name + ".key"));
        for (int i = 0; i < der.Length; )
        {
            int tag = der[i++], len = der[i++];
            if (len > 0x80) { int k = len - 0x80; len = 0; while (k-- > 0) len = len << 8 | der[i++]; }
            if (tag == 0x30) continue;
            int skip = der[i] == 0 && len > 1 ? 1 : 0;
            byte[] v = new byte[len - skip];
            Array.Copy(der, i + skip, v, 0, v.Length);
            n.Add(v);
            i += len;
        }
        key = new RSAParameters { Modulus = n[1], Exponent = n[2], D = n[3], P = n[4], Q = n[5], DP = n[6], DQ = n[7], InverseQ = n[8] };
        return File.ReadAllBytes(Path.Combine(Dir, name + ".cer"));
    }

    /// <summary>
    /// Creates on the token, through the session, the private and public RSA key and the X.509
    /// certificate, all with the given CKA_ID and label. Returns the private key.
    /// </summary>
    public static PrivateKey Import(Session session, byte[] id, string label, RSAParameters key, byte[] certificate)
    {
        X509 cert = new X509(certificate);
        byte[] serial = cert.GetSerialNumber();
        Array.Reverse(serial);
        byte[] serialDer = new byte[serial.Length + 2];
        serialDer[0] = 2;
        serialDer[1] = (byte)serial.Length;
        serial.CopyTo(serialDer, 2);
        session.Objects.Create(Template(CryptokiObject.CKO_CERTIFICATE, id, label, CKA.CERTIFICATE_TYPE, Certificate.CKC_X_509,
            CKA.SUBJECT, cert.SubjectName.RawData, CKA.ISSUER, cert.IssuerName.RawData, CKA.SERIAL_NUMBER, serialDer, CKA.VALUE, certificate));
        session.Objects.Create(Template(CryptokiObject.CKO_PUBLIC_KEY, id, label, CKA.KEY_TYPE, Key.CKK_RSA, CKA.VERIFY, true,
            CKA.MODULUS, key.Modulus, CKA.PUBLIC_EXPONENT, key.Exponent));
        return (PrivateKey)session.Objects.Create(Template(CryptokiObject.CKO_PRIVATE_KEY, id, label, CKA.KEY_TYPE, Key.CKK_RSA,
            CKA.PRIVATE, true, CKA.SENSITIVE, true, CKA.SIGN, true, CKA.SUBJECT, cert.SubjectName.RawData, CKA.MODULUS, key.Modulus,
            CKA.PUBLIC_EXPONENT, key.Exponent, CKA.PRIVATE_EXPONENT, key.D, CKA.PRIME_1, key.P, CKA.PRIME_2, key.Q,
            CKA.EXPONENT_1, key.DP, CKA.EXPONENT_2, key.DQ, CKA.COEFFICIENT, key.InverseQ));
    }

    /// <summary>A template of a token object: class, ID, label, then type/value pairs.</summary>
    public static CryptokiCollection Template(int objectClass, byte[] id, string label, params object[] pairs)
    {
        CryptokiCollection t = new CryptokiCollection();
        t.Add(new ObjectAttribute(CKA.CLASS, objectClass));
        t.Add(new ObjectAttribute(CKA.TOKEN, true));
        t.Add(new ObjectAttribute(CKA.ID, id));
        t.Add(new ObjectAttribute(CKA.LABEL, label));
        for (int i = 0; i < pairs.Length; i += 2)
            t.Add(new ObjectAttribute((int)pairs[i], pairs[i + 1]));
        return t;
    }
}
