/*
 * Builds a disposable PKI by running openssl in a unique temp directory. The constructor makes a
 * self-signed CA and a TSA certificate limited to timestamping. Issue adds certificates and
 * records each in an in-memory index. StartOcsp writes that index and launches an OCSP responder
 * on the port picked at construction, and StartTsa launches a Python timestamp server and reads
 * its port. Stop closes a server's stdin, which ends it, and kills it after five seconds
 * otherwise. Certificates issued after StartOcsp stay unknown to the responder until it is
 * restarted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

// A throwaway PKI made with openssl in a temp dir: a CA, certificates it issues (PEM <name>.crt,
// <name>.key), a TSA stand-in (stubs/tsa) and an OCSP responder (openssl ocsp), both on 127.0.0.1.
// The servers stop when disposed, or when this process ends (their stdin closes).
public sealed class TestPki : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "pki-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Picked once because issued certificates embed it in their OCSP URL, so every restart of the
    /// responder reuses it.
    /// </summary>
    public readonly int OcspPort = FreePort();
    private readonly StringBuilder index = new StringBuilder();
    private Process ocsp, tsa;

    public TestPki()
    {
        Directory.CreateDirectory(Dir);
        OpenSsl("req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 2 -subj \"/CN=Test CA/O=Security Tests\"");
        // StartTsa passes tsa.crt and tsa.key by relative name, so they must exist in Dir first.
        Issue("tsa", 100, "extendedKeyUsage=critical,timeStamping");
    }

    public string In(string file) { return Path.Combine(Dir, file); }

    // Issues a certificate; qualified adds QcStatements (QcCompliance), ocsp adds the AIA OCSP URL.
    public byte[] Issue(string name, int serial, bool qualified, bool ocsp, bool revoked = false)
    {
        string ext = "subjectKeyIdentifier=hash\nauthorityKeyIdentifier=keyid\nkeyUsage=digitalSignature,nonRepudiation\n"
            + (qualified ? "1.3.6.1.5.5.7.1.3=DER:300A3008060604008E460101\n" : "")
            + (ocsp ? "authorityInfoAccess=OCSP;URI:http://127.0.0.1:" + OcspPort + "/\n" : "");
        byte[] der = Issue(name, serial, ext);
        // One row per certificate in openssl's index layout: status V or R, expiry, revocation
        // time only when revoked, serial in hex (100 gives "64", 5 gives "05"), file name unknown,
        // subject.
        index.AppendFormat("{0}\t301231000000Z\t{1}\t{2:X2}\tunknown\t/CN={3}\n", revoked ? "R" : "V", revoked ? "240101000000Z" : "", serial, name);
        return der;
    }

    private byte[] Issue(string name, int serial, string ext)
    {
        File.WriteAllText(In(name + ".ext"), ext);
        OpenSsl("req -newkey rsa:2048 -nodes -keyout " + name + ".key -out " + name + ".csr -subj \"/CN=" + name + "/O=Security Tests\"");
        // The serial is set explicitly so it matches the index row written by the public Issue.
        OpenSsl("x509 -req -in " + name + ".csr -CA ca.crt -CAkey ca.key -set_serial " + serial + " -days 2 -extfile " + name + ".ext -out " + name + ".crt");
        OpenSsl("x509 -in " + name + ".crt -outform DER -out " + name + ".der");
        return File.ReadAllBytes(In(name + ".der"));
    }

    // (Re)starts the OCSP responder over the certificates issued so far, signing with the named key.
    public void StartOcsp(string signer = "ca")
    {
        Stop(ocsp);
        File.Delete(In("ocsp.log"));
        File.WriteAllText(In("index.txt"), index.ToString());
        // The shell backgrounds openssl ocsp with its output in ocsp.log, then cat blocks on
        // stdin; when Stop closes stdin, cat returns, kill $! ends the responder and wait reaps
        // it.
        ocsp = Start("sh", "-c \"openssl ocsp -index index.txt -port " + OcspPort + " -CA ca.crt -rsigner " + signer + ".crt -rkey " + signer + ".key >ocsp.log 2>&1 & cat >/dev/null; kill $!; wait\"");
        // Polls up to 100 times at 100 ms, about ten seconds, for the responder's waiting message.
        for (int i = 0; i < 100; i++, Thread.Sleep(100))
            if (File.Exists(In("ocsp.log")) && File.ReadAllText(In("ocsp.log")).Contains("waiting")) return;
        throw new TimeoutException("openssl ocsp did not start");
    }

    // Starts the TSA stand-in; returns its URL.
    public string StartTsa(string user = null, string password = null)
    {
        // Five levels up from the build output reaches the folder holding stubs.
        string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        tsa = Start("python3", "\"" + root + "/stubs/tsa/tsa.py\" --cert tsa.crt --key tsa.key" + (user == null ? "" : " --user " + user + " --password " + password), true);
        return "http://127.0.0.1:" + tsa.StandardOutput.ReadLine().Trim() + "/";
    }

    public void Dispose()
    {
        Stop(ocsp);
        Stop(tsa);
        Directory.Delete(Dir, true);
    }

    private static void Stop(Process p)
    {
        if (p == null) return;
        p.StandardInput.Close();
        if (!p.WaitForExit(5000)) p.Kill();
    }

    private static int FreePort()
    {
        // Port 0 makes the system choose a free port, which is released at once for the responder
        // to bind.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private Process Start(string file, string args, bool output = false, bool error = false)
    {
        return Process.Start(new ProcessStartInfo(file, args)
        {
            WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardInput = true,
            RedirectStandardOutput = output, RedirectStandardError = error
        });
    }

    private void OpenSsl(string args)
    {
        using (Process p = Start("openssl", args, false, true))
        {
            // Stdin is closed so openssl never waits for input; stderr is read to the end before
            // WaitForExit so a full pipe cannot block the process.
            p.StandardInput.Close();
            string err = p.StandardError.ReadToEnd();
            if (!p.WaitForExit(60000) || p.ExitCode != 0)
                throw new InvalidOperationException("openssl " + args + ": " + err);
        }
    }
}
