using System;
using System.Collections;
using System.Collections.Generic;

using Jaldelio.NCryptoki;
using Jaldelio.NCryptoki.Native;

/// <summary>
///   Provides access to the Cryptoki object search functions.
/// </summary>
internal sealed partial class NativeCryptokiProxy : INCryptokiMngd
{
    /// <summary>
    ///   Initializes a search for token and session objects that match a template.
    /// </summary>
    /// <param name="session">Handle of session</param>
    /// <param name="attrs">Attribute values to match</param>
    /// <returns>Returns CKR_OK if successful or error code otherwise</returns>
    public override int C_FindObjectsInit(int session, ICollection attrs)
    {
        System.Diagnostics.Trace.TraceError("C_FindObjectsInit entering");
        // Copy to attribute array
        NativeAttribute[] eAttrs = new NativeAttribute[attrs.Count];

        CopyAttributesToNative(attrs, eAttrs);
        // Call core
        int ret = PKCS11.C_FindObjectsInit(session, eAttrs, attrs.Count);
        System.Diagnostics.Trace.TraceInformation("PKCS11.C_FindObjectsInit result: " + ret.ToString());
        CopyAttributesToManaged(eAttrs);
        System.Diagnostics.Trace.TraceError("C_FindObjectsInit returning " + ret.ToString());
        return ret;
    }

    /// <summary>
    ///   Continues a search for token and session objects that match a
    ///   template, obtaining additional object handles.
    /// </summary>
    /// <param name="session">Handle of session</param>
    /// <param name="maxHandles">Maximum number of handles</param>
    /// <param name="objectHandles">Receives a list of object handles</param>
    /// <returns>Returns CKR_OK if successful or error code otherwise</returns>		
    public override int C_FindObjects(int session, int maxHandles, List<int> objectHandles)
    {
        System.Diagnostics.Trace.TraceInformation("C_FindObjects entering");
        int[] handles = new int[maxHandles];
        int hitNum = 0;
        int ret = PKCS11.C_FindObjects(session, handles, maxHandles, ref hitNum);
        if (ret != CryptokiException.CKR_OK)
        {
            System.Diagnostics.Trace.TraceError("C_FindObjects returning " + ret.ToString());
            return ret;
        }
        for (int i = 0; i < hitNum; i++)
        {
            objectHandles.Add(handles[i]);
        }
        System.Diagnostics.Trace.TraceInformation("C_FindObjects returning " + ret.ToString());
        return ret;
    }

    /// <summary>
    ///   Finishes a search for token and session objects.
    /// </summary>
    /// <param name="session">Handle of session</param>
    /// <returns>Returns CKR_OK if successful or error code otherwise</returns>
    public override int C_FindObjectsFinal(int session)
    {
        System.Diagnostics.Trace.TraceInformation("C_FindObjectsFinal entering");
        int ret = PKCS11.C_FindObjectsFinal(session);
        System.Diagnostics.Trace.TraceInformation("C_FindObjectsFinal returning " + ret.ToString());
        return ret;
    }

}
