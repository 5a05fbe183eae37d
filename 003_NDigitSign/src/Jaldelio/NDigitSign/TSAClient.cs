using System;
using System.Net;
using System.Threading;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cmp;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.X509;

namespace Jaldelio.NDigitSign {
  /// <summary>
  /// RFC3161-A client for Time-Stamp protocol.
  /// </summary>
  [System.Runtime.InteropServices.Guid("0AE32BF6-131B-4f64-A764-E525D0171C0F")]
  [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
  [System.Runtime.InteropServices.ComVisible(true)]
  public class TSAClient : ITimeStampService {
    protected string tsaURL;
    protected string tsaUsername;
    protected string tsaPassword;
    private ManualResetEvent responseEvent = new ManualResetEvent(false);
    private static WebProxy s_Proxy;

    /// <summary>
    /// Default constructor.
    /// </summary>
    /// <param name="url">The TSA's URL. e.g. http://tsa.cps.gov/</param>
    public TSAClient(string url) : this(url, null, null) {
    }

    /// <summary>
    /// Constructor specifyin a username so that the client can ask for a time stamp using HTTP authentication.
    /// </summary>
    /// <param name="url">The TSA's URL. e.g. http://tsa.cps.gov/</param>
    /// <param name="username">The user name.</param>
    /// <param name="password">The password.</param>
    public TSAClient(string url, string username, string password) {
      tsaURL = url;
      tsaUsername = username;
      tsaPassword = password;
    }

    /// <summary>
    /// Setter of proxy parameter used to access the Internet.
    /// The proxy is specified to TSA client. If proxy is specified as null, using proxy is not used.
    /// </summary>
    public static WebProxy Proxy {
      get {
        return s_Proxy;
      }
      set {
        s_Proxy = value;
      }
    }

    /// <summary>
    /// Time-Stamp protocol. Establish connection, form and send request and process response.
    /// </summary>
    /// <param name="digest">The SHA-1 or SHA-256 hash of the data that we wish to time-stamp.</param>
    /// <returns>A CMS SignedData document containing a TSTInfo and supporting certificates (including TSA's Signing certificate and intermediate certificate). <example> timestamp in PKCS#7 format</example></returns>
    public byte[] GetTimeStampToken([In, MarshalAs(UnmanagedType.LPArray)] byte[] digest) {
      //1. Create a request
      TimeStampRequestGenerator tsqGenerator = new TimeStampRequestGenerator();
      tsqGenerator.SetCertReq(true);
      BigInteger nonce = new BigInteger(64, new SecureRandom());
      //create request
      TimeStampRequest request = tsqGenerator.Generate(digest.Length == 20 ? TspAlgorithms.Sha1 : TspAlgorithms.Sha256, digest, nonce);
      byte[] request_der = request.GetEncoded();

      //2. Establish connection to the TSA and send request
      TimeStampResponse response = new TimeStampResponse(getResponseStream(request_der));

      //  3. Validate the timestamp Response
      response.Validate(request);//会抛出异常 TSPValidationException

      PkiFailureInfo information = response.GetFailInfo();
      int failInfo = (information == null) ? 0 : information.IntValue;
      if(failInfo != 0) {
        // Failed:
        throw new System.Exception("TSA " + this.tsaURL + " returned error - " + failInfo);
      } else {
        TimeStampToken timeStampToken = response.TimeStampToken;
        if(timeStampToken == null) {
          throw new System.Exception("Missing time stamp token, TSA " + this.tsaURL + " returned error - " + response.GetStatusString());
        } else {
          return timeStampToken.GetEncoded();//返回时间戳响应码DER编码
        }
      }
    }

    private byte[] _request = null;
    private byte[] _response = null;
    private Exception _error = null;
    private byte[] getResponseStream(byte[] request) {
      //Create HTTP connection
      HttpWebRequest p_Request = (HttpWebRequest)WebRequest.Create(tsaURL);
      if(TSAClient.Proxy != null) {
        p_Request.Proxy = TSAClient.Proxy;
      }
      p_Request.ContentLength = request.Length;
      p_Request.ContentType = "application/timestamp-query";
      p_Request.UserAgent = "Asynchronous Digital Signature System";
      p_Request.Method = "POST";
      if(tsaUsername != null && !tsaUsername.Equals(string.Empty)) {
        string authInfo = tsaUsername + ":" + tsaPassword;
        authInfo = Convert.ToBase64String(Encoding.UTF8.GetBytes(authInfo));
        p_Request.Headers["Authorization"] = "Basic " + authInfo;
      }
      //Assing some useful variables for use in async operations
      _request = request;
      _error = null;
      responseEvent.Reset();
      ///Start connection establishing, with no synchronization context to post its callbacks to
      SynchronizationContext context = SynchronizationContext.Current;
      SynchronizationContext.SetSynchronizationContext(null);
      try {
        p_Request.BeginGetRequestStream(new AsyncCallback(requestReadyCallback), p_Request);
      } finally {
        SynchronizationContext.SetSynchronizationContext(context);
      }
      //Wait until the TSA's response is completed.
      responseEvent.WaitOne();
      if(_error != null) {
        throw new IOException(_error.Message, _error);
      }
      return _response;
    }

    //Createa and open the connection to tsa and write the request bytestream
    private void requestReadyCallback(IAsyncResult result) {
      HttpWebRequest p_Request = (HttpWebRequest)result.AsyncState;
      try {

        //End the operation
        Stream requestStream = p_Request.EndGetRequestStream(result);

        //Write data
        requestStream.Write(_request, 0, _request.Length);

        //Close the Stream Object
        requestStream.Close();

        //Start asynchronous operation of getting TSA response.
        p_Request.BeginGetResponse(new AsyncCallback(responseReadyCallback), p_Request);
      } catch(Exception e) {
        _error = e;
        responseEvent.Set();
      }
    }

    //Read response from tsa
    private void responseReadyCallback(IAsyncResult result) {
      //Get the TsaRequest object from result's AsynchState propert
      HttpWebRequest p_Request = (HttpWebRequest)result.AsyncState;
      HttpWebResponse p_Response = null;
      try {

        //End the operation
        p_Response = (HttpWebResponse)p_Request.EndGetResponse(result);
        if(p_Response.StatusCode != HttpStatusCode.OK) {
          throw new IOException("TSA returned HTTP Status: " + (int)p_Response.StatusCode);
        }

        //Read the response
        Stream responseStream = p_Response.GetResponseStream();
        MemoryStream memoryStream = new MemoryStream();
        byte[] buffer = new byte[1024];
        int read = 0;
        while((read = responseStream.Read(buffer, 0, buffer.Length)) > 0) {
          memoryStream.Write(buffer, 0, read);
        }

        //Close responseStream
        responseStream.Close();
        //Close p_Response
        p_Response.Close();


        //Base64 decoding
        byte[] rawstream = memoryStream.ToArray();
        string headerContentTransferEncoding = p_Response.Headers["Content-Transfer-Encoding"];
        if(headerContentTransferEncoding != null && headerContentTransferEncoding.ToLower().Equals("base64")) {
          rawstream = Convert.FromBase64String(Encoding.UTF8.GetString(rawstream, 0, rawstream.Length));
        }
        //Set the TsaResponse part of the TSARequest

        _response = rawstream;

        //Close the Response object
        p_Response.Close();
      } catch(Exception e) {
        if(p_Response != null) {
          p_Response.Close();
        }
        _error = e;
      }

      responseEvent.Set();
    }
  }
}
