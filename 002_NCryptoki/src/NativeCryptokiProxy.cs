/*
 * Forwards every managed Cryptoki call to the native PKCS#11 module through the PKCS11 binding and
 * returns the module's return code instead of throwing. Each override converts managed arguments
 * into native arrays, structures and unmanaged buffers, then calls the matching native function
 * and copies any result back. Output handles variable-length results by calling the module twice:
 * once for the size, then for the data. WithMechanism marshals mechanisms, and
 * CopyAttributesToNative and CopyAttributesToManaged move attribute templates in and out of
 * unmanaged memory and release the buffers they use. The module has to be attached with
 * Attach2NativeCryptoki before the other calls can reach it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

using Jaldelio.NCryptoki;
using Jaldelio.NCryptoki.Native;

/// <summary>
///   Hands each Cryptoki call on to the attached native module.
/// </summary>
internal sealed partial class NativeCryptokiProxy
{
    /// <summary>
    /// PKCS#11 flag that tells the module it may use the operating system's own locking.
    /// </summary>
    private const int CKF_OS_LOCKING_OK = 0x00000002;

    /// <summary>
    /// Attribute types whose values are read back as 4-byte integers with BitConverter.ToInt32.
    /// Membership in this table sets the managed type in CopyAttributesToManaged.
    /// </summary>
    private static readonly int[] ulongAttributes = { CKA.CLASS, CKA.CERTIFICATE_TYPE, CKA.CERTIFICATE_CATEGORY, CKA.JAVA_MIDP_SECURITY_DOMAIN,
        CKA.KEY_TYPE, CKA.MODULUS_BITS, CKA.PRIME_BITS, CKA.SUBPRIME_BITS, CKA.VALUE_BITS, CKA.VALUE_LEN, CKA.KEY_GEN_MECHANISM,
        CKA.AUTH_PIN_FLAGS, CKA.HW_FEATURE_TYPE, CKA.PIXEL_X, CKA.PIXEL_Y, CKA.RESOLUTION, CKA.CHAR_ROWS, CKA.CHAR_COLUMNS,
        CKA.BITS_PER_PIXEL, CKA.MECHANISM_TYPE };

    /// <summary>
    /// Attribute types read back as bool, which is true when the first byte is not zero.
    /// </summary>
    private static readonly int[] boolAttributes = { CKA.TOKEN, CKA.PRIVATE, CKA.TRUSTED, CKA.SENSITIVE, CKA.ENCRYPT, CKA.DECRYPT,
        CKA.WRAP, CKA.UNWRAP, CKA.SIGN, CKA.SIGN_RECOVER, CKA.VERIFY, CKA.VERIFY_RECOVER, CKA.DERIVE, CKA.EXTRACTABLE, CKA.LOCAL,
        CKA.NEVER_EXTRACTABLE, CKA.ALWAYS_SENSITIVE, CKA.MODIFIABLE, CKA.SECONDARY_AUTH, CKA.ALWAYS_AUTHENTICATE,
        CKA.WRAP_WITH_TRUSTED, CKA.RESET_ON_INIT, CKA.HAS_RESET, CKA.COLOR };

    /// <summary>
    /// Attribute types read back as UTF-8 strings. A type found in none of the three tables keeps
    /// its raw byte array.
    /// </summary>
    private static readonly int[] stringAttributes = { CKA.LABEL, CKA.APPLICATION, CKA.START_DATE, CKA.END_DATE };

    /// <summary>
    /// A native call with an output buffer and an in/out length. Output passes null first to learn
    /// the length, then passes a buffer of that size.
    /// </summary>
    private delegate int OutputCall(byte[] output, ref int outputLength);

    /// <summary>
    /// A native call that takes a marshalled mechanism by reference. WithMechanism builds the
    /// struct and frees its parameter buffer after the call.
    /// </summary>
    private delegate int MechanismCall(ref NativeMechanism mechanism);

    public override int Attach2NativeCryptoki(string strCryptokiLib, string strLicensee, string strProductKey)
    {
        // Any exception while loading the module is caught and reported as
        // CKR_INTERNAL_PKCS11_ERROR, so callers see only a return code.
        try
        {
            PKCS11.Attach(strCryptokiLib);
        }
        catch (Exception)
        {
            return CryptokiException.CKR_INTERNAL_PKCS11_ERROR;
        }
        return CryptokiException.CKR_OK;
    }

    public override int Detach()
    {
        // Reports CKR_OK whenever PKCS11.Detach returns. An exception thrown there is not caught.
        PKCS11.Detach();
        return CryptokiException.CKR_OK;
    }

    public override int C_Initialize(bool multithreading)
    {
        // Passing null init args tells a PKCS#11 module that the application will not call it from
        // several threads at once.
        InitializeArgs args = null;
        if (multithreading)
        {
            args = new InitializeArgs();
            // Only the flags field is set here, to CKF_OS_LOCKING_OK.
            args.flags = CKF_OS_LOCKING_OK;
        }
        return PKCS11.C_Initialize(args);
    }

    public override int C_Finalize(IntPtr ptr)
    {
        return PKCS11.C_Finalize(ptr);
    }

    public override int C_GetInfo(CryptokiInfo pInfo)
    {
        NativeInfo info = new NativeInfo();
        // pInfo is changed only on success. The version structs become text through their
        // ToString, and the padded text fields are trimmed by Text.
        int ret = PKCS11.C_GetInfo(ref info);
        if (ret == CryptokiException.CKR_OK)
        {
            pInfo.Version = info.cryptokiVersion.ToString();
            pInfo.ManufacturerID = Text(info.manufacturerID);
            pInfo.Flags = info.flags;
            pInfo.LibDescription = Text(info.libraryDescription);
            pInfo.LibVersion = info.libraryVersion.ToString();
        }
        return ret;
    }

    public override int C_GetSlotList(bool tokenPresent, ICollection<Slot> slotList)
    {
        int count = 0;
        // The first call passes a null array, so the module only reports the number of slots in
        // count.
        int ret = PKCS11.C_GetSlotList(tokenPresent, null, ref count);
        if (ret != CryptokiException.CKR_OK)
            return ret;
        int[] slots = new int[count];
        // The second call fills an array of the reported size and may lower count. Slots are
        // appended, and only if this call succeeds. Example: a count of 2 gives a 2-element array
        // and two new Slot objects, each bound to this proxy.
        ret = PKCS11.C_GetSlotList(tokenPresent, slots, ref count);
        for (int i = 0; ret == CryptokiException.CKR_OK && i < count; i++)
            slotList.Add(new Slot(this, slots[i]));
        return ret;
    }

    public override int C_GetSlotInfo(int slotID, SlotInfo info)
    {
        NativeSlotInfo native = new NativeSlotInfo();
        int ret = PKCS11.C_GetSlotInfo(slotID, ref native);
        // The caller's SlotInfo keeps its old values when the call fails.
        if (ret == CryptokiException.CKR_OK)
        {
            info.Description = Text(native.slotDescription);
            info.ManufacturerID = Text(native.manufacturerID);
            info.Flags = native.flags;
            info.HardwareVersion = native.hardwareVersion.ToString();
            info.FirmwareVersion = native.firmwareVersion.ToString();
        }
        return ret;
    }

    public override int C_GetTokenInfo(int slotID, TokenInfo tinfo)
    {
        NativeTokenInfo native = new NativeTokenInfo();
        int ret = PKCS11.C_GetTokenInfo(slotID, ref native);
        // Fields are copied only on success. Fixed-width text fields go through Text to drop
        // trailing padding, and numeric counts and memory sizes are copied as they are.
        if (ret == CryptokiException.CKR_OK)
        {
            tinfo.Label = Text(native.label);
            tinfo.ManufacturerID = Text(native.manufacturerID);
            tinfo.Model = Text(native.model);
            tinfo.SerialNumber = Text(native.serialNumber);
            tinfo.Flags = native.flags;
            tinfo.MaxSessionCount = native.maxSessionCount;
            tinfo.SessionCount = native.sessionCount;
            tinfo.MaxRWSessionCount = native.maxRwSessionCount;
            tinfo.RWSessionCount = native.rwSessionCount;
            tinfo.MaxPINLen = native.maxPinLen;
            tinfo.MinPINLen = native.minPinLen;
            tinfo.TotalPublicMemory = native.totalPublicMemory;
            tinfo.FreePublicMemory = native.freePublicMemory;
            tinfo.TotalPrivateMemory = native.totalPrivateMemory;
            tinfo.FreePrivateMemory = native.freePrivateMemory;
            tinfo.HardwareVersion = native.hardwareVersion.ToString();
            tinfo.FirmwareVersion = native.firmwareVersion.ToString();
            tinfo.UTCTime = Text(native.utcTime);
        }
        return ret;
    }

    public override int C_WaitForSlotEvent(int flags, out int slotID)
    {
        // slotID starts at -1 so it has a set value when the call fails. IntPtr.Zero fills the
        // reserved pointer argument, which PKCS#11 requires to be null.
        slotID = -1;
        return PKCS11.C_WaitForSlotEvent(flags, ref slotID, IntPtr.Zero);
    }

    public override int C_GetMechanismList(int slotID, List<int> mechList)
    {
        int count = 0;
        // Same two-call pattern as C_GetSlotList: the first call gets the count, the second fills
        // the array. Types are appended only when the second call succeeds.
        int ret = PKCS11.C_GetMechanismList(slotID, null, ref count);
        if (ret != CryptokiException.CKR_OK)
            return ret;
        int[] mechanisms = new int[count];
        ret = PKCS11.C_GetMechanismList(slotID, mechanisms, ref count);
        for (int i = 0; ret == CryptokiException.CKR_OK && i < count; i++)
            mechList.Add(mechanisms[i]);
        return ret;
    }

    public override int C_GetMechanismInfo(int slotID, int type, MechanismInfo mechInfo)
    {
        NativeMechanismInfo native = new NativeMechanismInfo();
        int ret = PKCS11.C_GetMechanismInfo(slotID, type, ref native);
        if (ret == CryptokiException.CKR_OK)
        {
            // Type comes from the argument, because the native struct supplies only the key sizes
            // and flags.
            mechInfo.Type = type;
            mechInfo.MinKeySize = native.minKeySize;
            mechInfo.MaxKeySize = native.maxKeySize;
            mechInfo.Flags = native.flags;
        }
        return ret;
    }

    public override int C_OpenSession(int slotID, int flags, out int phSession)
    {
        phSession = 0;
        // Both the application pointer and the notify callback are IntPtr.Zero, so the module gets
        // no callback. phSession stays 0 when the call fails.
        return PKCS11.C_OpenSession(slotID, flags, IntPtr.Zero, IntPtr.Zero, ref phSession);
    }

    public override int C_GetSessionInfo(int hSession, SessionInfo info)
    {
        NativeSessionInfo native = new NativeSessionInfo();
        int ret = PKCS11.C_GetSessionInfo(hSession, ref native);
        if (ret == CryptokiException.CKR_OK)
        {
            info.SlotID = native.slotID;
            info.State = native.state;
            info.Flags = native.flags;
            info.DeviceError = native.deviceError;
        }
        return ret;
    }

    public override int C_CloseSession(int hSession)
    {
        return PKCS11.C_CloseSession(hSession);
    }

    public override int C_CloseAllSessions(int slotid)
    {
        return PKCS11.C_CloseAllSessions(slotid);
    }

    public override int C_SetPIN(int hSession, IList<byte> oldpin, IList<byte> newpin)
    {
        // ToArray turns a null PIN list into a null array, and Length then reports 0 for it.
        byte[] oldPin = ToArray(oldpin), newPin = ToArray(newpin);
        return PKCS11.C_SetPIN(hSession, oldPin, Length(oldPin), newPin, Length(newPin));
    }

    public override int C_SetPIN(int hSession, string oldpin, string newpin)
    {
        // String PINs are UTF-8 encoded, so a character such as é takes two bytes. A null PIN
        // stays null.
        return C_SetPIN(hSession, Bytes(oldpin), Bytes(newpin));
    }

    public override int C_InitPIN(int hSession, IList<byte> pin)
    {
        byte[] data = ToArray(pin);
        // Same null handling as C_SetPIN: a null PIN is passed as a null array with length 0.
        return PKCS11.C_InitPIN(hSession, data, Length(data));
    }

    public override int C_Login(int hSession, int userType, IList<byte> pin)
    {
        byte[] data = ToArray(pin);
        return PKCS11.C_Login(hSession, userType, data, Length(data));
    }

    public override int C_Login(int hSession, int userType, string pin)
    {
        // Encodes the PIN as UTF-8 through Bytes and reuses the byte-list overload.
        return C_Login(hSession, userType, Bytes(pin));
    }

    public override int C_Logout(int hSession)
    {
        return PKCS11.C_Logout(hSession);
    }

    public override int C_CreateObject(int hSession, ICollection attrsColl, out int hObject)
    {
        // hObject stays 0 when creation fails.
        hObject = 0;
        NativeAttribute[] eAttrs = new NativeAttribute[attrsColl.Count];
        // Template values are copied into unmanaged buffers. CopyAttributesToManaged without a
        // collection only frees those buffers, whatever the native result.
        CopyAttributesToNative(attrsColl, eAttrs);
        int ret = PKCS11.C_CreateObject(hSession, eAttrs, eAttrs.Length, ref hObject);
        CopyAttributesToManaged(eAttrs);
        return ret;
    }

    public override int C_DestroyObject(int hSession, int hObject)
    {
        return PKCS11.C_DestroyObject(hSession, hObject);
    }

    public override int C_CopyObject(int hSession, int hObject, ICollection attrsColl, out int phObject)
    {
        phObject = 0;
        NativeAttribute[] eAttrs = new NativeAttribute[attrsColl.Count];
        // Same template handling as C_CreateObject. The new object's handle is written to
        // phObject, which stays 0 on failure.
        CopyAttributesToNative(attrsColl, eAttrs);
        int ret = PKCS11.C_CopyObject(hSession, hObject, eAttrs, eAttrs.Length, ref phObject);
        CopyAttributesToManaged(eAttrs);
        return ret;
    }

    public override int C_GetObjectSize(int hSession, int hObject, out int pSize)
    {
        pSize = 0;
        // pSize stays 0 if the call fails.
        return PKCS11.C_GetObjectSize(hSession, hObject, ref pSize);
    }

    public override int C_GetAttributeValue(int hSession, int hObject, ICollection attrsColl)
    {
        NativeAttribute[] eAttrs = new NativeAttribute[attrsColl.Count];
        int i = 0;
        // Only the types are set in this pass and every pValue is still null, so the module writes
        // each value's length into ulValueLen.
        foreach (ObjectAttribute attr in attrsColl)
            eAttrs[i++].type = attr.AttributeType;
        // The first call gives the lengths, the second the values.
        int ret = PKCS11.C_GetAttributeValue(hSession, hObject, eAttrs, eAttrs.Length);
        // If the length query fails, no buffers exist yet and the caller's attributes are left as
        // they were.
        if (ret != CryptokiException.CKR_OK)
            return ret;
        for (i = 0; i < eAttrs.Length; i++)
            eAttrs[i].pValue = NativeLibraryLoader.AllocateBuffer(eAttrs[i].ulValueLen);
        ret = PKCS11.C_GetAttributeValue(hSession, hObject, eAttrs, eAttrs.Length);
        // Values reach the caller's attributes only on success. Otherwise null is passed, so the
        // buffers are freed without touching attrsColl.
        CopyAttributesToManaged(eAttrs, ret == CryptokiException.CKR_OK ? attrsColl : null);
        return ret;
    }

    public override int C_SetAttributeValue(int hSession, int hObject, ICollection attrsColl)
    {
        NativeAttribute[] eAttrs = new NativeAttribute[attrsColl.Count];
        CopyAttributesToNative(attrsColl, eAttrs);
        // The values in the template are written to the object, then the unmanaged copies are
        // freed.
        int ret = PKCS11.C_SetAttributeValue(hSession, hObject, eAttrs, eAttrs.Length);
        CopyAttributesToManaged(eAttrs);
        return ret;
    }

    public override int C_DigestInit(int hSession, Mechanism mech)
    {
        // WithMechanism marshals the mechanism and its parameter for the duration of the init call
        // only.
        return WithMechanism(mech, delegate(ref NativeMechanism m) { return PKCS11.C_DigestInit(hSession, ref m); });
    }

    public override int C_DigestUpdate(int hSession, IList<byte> part)
    {
        byte[] data = ToArray(part);
        return PKCS11.C_DigestUpdate(hSession, data, data.Length);
    }

    public override int C_DigestFinal(int hSession, IList<byte> digest)
    {
        // Output asks for the digest length, then the digest, and appends it to the caller's list.
        return Output(delegate(byte[] o, ref int l) { return PKCS11.C_DigestFinal(hSession, o, ref l); }, digest);
    }

    public override int C_Digest(int hSession, IList<byte> data, IList<byte> digest)
    {
        byte[] input = ToArray(data);
        // input is captured by the delegate, so the same bytes are sent on both the length call
        // and the data call.
        return Output(delegate(byte[] o, ref int l) { return PKCS11.C_Digest(hSession, input, input.Length, o, ref l); }, digest);
    }

    public override int C_SignInit(int hSession, Mechanism mech, int hKey)
    {
        return WithMechanism(mech, delegate(ref NativeMechanism m) { return PKCS11.C_SignInit(hSession, ref m, hKey); });
    }

    public override int C_SignUpdate(int hSession, IList<byte> part)
    {
        byte[] data = ToArray(part);
        return PKCS11.C_SignUpdate(hSession, data, data.Length);
    }

    public override int C_SignFinal(int hSession, IList<byte> signature)
    {
        return Output(delegate(byte[] o, ref int l) { return PKCS11.C_SignFinal(hSession, o, ref l); }, signature);
    }

    public override int C_Sign(int hSession, IList<byte> data, IList<byte> signature)
    {
        byte[] input = ToArray(data);
        // Single-part signing. The signature bytes are appended to the caller's list only when
        // both native calls succeed.
        return Output(delegate(byte[] o, ref int l) { return PKCS11.C_Sign(hSession, input, input.Length, o, ref l); }, signature);
    }

    public override int C_SignRecoverInit(int hSession, Mechanism mech, int hKey)
    {
        return WithMechanism(mech, delegate(ref NativeMechanism m) { return PKCS11.C_SignRecoverInit(hSession, ref m, hKey); });
    }

    public override int C_SignRecover(int hSession, IList<byte> data, IList<byte> signature)
    {
        byte[] input = ToArray(data);
        // Same two-call output as C_Sign, but here the output is the signature with the
        // recoverable data.
        return Output(delegate(byte[] o, ref int l) { return PKCS11.C_SignRecover(hSession, input, input.Length, o, ref l); }, signature);
    }

    public override int C_VerifyInit(int hSession, Mechanism mech, int hKey)
    {
        return WithMechanism(mech, delegate(ref NativeMechanism m) { return PKCS11.C_VerifyInit(hSession, ref m, hKey); });
    }

    public override int C_VerifyUpdate(int hSession, IList<byte> part)
    {
        byte[] data = ToArray(part);
        return PKCS11.C_VerifyUpdate(hSession, data, data.Length);
    }

    public override int C_VerifyFinal(int hSession, IList<byte> signature)
    {
        // The signature is an input here, so no two-call output is needed and the return code
        // alone gives the result.
        byte[] data = ToArray(signature);
        return PKCS11.C_VerifyFinal(hSession, data, data.Length);
    }

    public override int C_Verify(int hSession, IList<byte> data, IList<byte> signature)
    {
        byte[] input = ToArray(data), sig = ToArray(signature);
        // Both the data and the signature are inputs, and the verdict is the return code.
        return PKCS11.C_Verify(hSession, input, input.Length, sig, sig.Length);
    }

    public override int C_VerifyRecoverInit(int hSession, Mechanism mech, int hKey)
    {
        return WithMechanism(mech, delegate(ref NativeMechanism m) { return PKCS11.C_VerifyRecoverInit(hSession, ref m, hKey); });
    }

    public override int C_VerifyRecover(int hSession, IList<byte> data, IList<byte> signature)
    {
        byte[] input = ToArray(data);
        // The recovered data is the output, fetched with the two-call pattern.
        return Output(delegate(byte[] o, ref int l) { return PKCS11.C_VerifyRecover(hSession, input, input.Length, o, ref l); }, signature);
    }

    public override int C_EncryptInit(int hSession, Mechanism mech, int hKey)
    {
        return WithMechanism(mech, delegate(ref NativeMechanism m) { return PKCS11.C_EncryptInit(hSession, ref m, hKey); });
    }

    public override int C_EncryptUpdate(int hSession, IList<byte> part, IList<byte> encrypt)
    {
        byte[] input = ToArray(part);
        // Each update may return some encrypted bytes, which are appended after any earlier output
        // in the caller's list.
        return Output(delegate(byte[] o, ref int l) { return PKCS11.C_EncryptUpdate(hSession, input, input.Length, o, ref l); }, encrypt);
    }

    public override int C_EncryptFinal(int hSession, IList<byte> digest)
    {
        // Fetches the final block of ciphertext through Output and appends it.
        return Output(delegate(byte[] o, ref int l) { return PKCS11.C_EncryptFinal(hSession, o, ref l); }, digest);
    }

    public override int C_Encrypt(int hSession, IList<byte> data, IList<byte> encrypt)
    {
        byte[] input = ToArray(data);
        return Output(delegate(byte[] o, ref int l) { return PKCS11.C_Encrypt(hSession, input, input.Length, o, ref l); }, encrypt);
    }

    public override int C_DigestEncryptUpdate(int hSession, IList<byte> part, IList<byte> encrypt)
    {
        byte[] input = ToArray(part);
        // Digests and encrypts the same part in one call. Only the ciphertext is returned.
        return Output(delegate(byte[] o, ref int l) { return PKCS11.C_DigestEncryptUpdate(hSession, input, input.Length, o, ref l); }, encrypt);
    }

    public override int C_SignEncryptUpdate(int hSession, IList<byte> part, IList<byte> encrypt)
    {
        byte[] input = ToArray(part);
        return Output(delegate(byte[] o, ref int l) { return PKCS11.C_SignEncryptUpdate(hSession, input, input.Length, o, ref l); }, encrypt);
    }

    public override int C_DecryptInit(int hSession, Mechanism mech, int hKey)
    {
        return WithMechanism(mech, delegate(ref NativeMechanism m) { return PKCS11.C_DecryptInit(hSession, ref m, hKey); });
    }

    public override int C_DecryptUpdate(int hSession, IList<byte> part, IList<byte> decrypt)
    {
        byte[] input = ToArray(part);
        // Plain text for this part is appended through the two-call output.
        return Output(delegate(byte[] o, ref int l) { return PKCS11.C_DecryptUpdate(hSession, input, input.Length, o, ref l); }, decrypt);
    }

    public override int C_DecryptDigestUpdate(int hSession, IList<byte> part, IList<byte> decrypt)
    {
        byte[] input = ToArray(part);
        // Decrypts the part and adds the result to the running digest. The plain text is appended
        // to decrypt.
        return Output(delegate(byte[] o, ref int l) { return PKCS11.C_DecryptDigestUpdate(hSession, input, input.Length, o, ref l); }, decrypt);
    }

    public override int C_DecryptFinal(int hSession, IList<byte> digest)
    {
        return Output(delegate(byte[] o, ref int l) { return PKCS11.C_DecryptFinal(hSession, o, ref l); }, digest);
    }

    public override int C_Decrypt(int hSession, IList<byte> data, IList<byte> decrypt)
    {
        byte[] input = ToArray(data);
        return Output(delegate(byte[] o, ref int l) { return PKCS11.C_Decrypt(hSession, input, input.Length, o, ref l); }, decrypt);
    }

    public override int C_DecryptVerifyUpdate(int hSession, IList<byte> part, IList<byte> decrypt)
    {
        byte[] input = ToArray(part);
        // Decrypts the part and adds the result to the running verification. The plain text is
        // appended to decrypt.
        return Output(delegate(byte[] o, ref int l) { return PKCS11.C_DecryptVerifyUpdate(hSession, input, input.Length, o, ref l); }, decrypt);
    }

    public override int C_WrapKey(int hSession, Mechanism mech, int hWrappingKey, int hKey, IList<byte> wrapepdKey)
    {
        return WithMechanism(mech, delegate(ref NativeMechanism m)
        {
            // A ref parameter cannot be used inside an anonymous method, so the mechanism is
            // copied to a local first. The copy holds the same parameter pointer, which stays
            // valid until WithMechanism's finally block runs.
            NativeMechanism native = m;
            return Output(delegate(byte[] o, ref int l) { return PKCS11.C_WrapKey(hSession, ref native, hWrappingKey, hKey, o, ref l); }, wrapepdKey);
        });
    }

    public override int C_UnwrapKey(int hSession, Mechanism pMechanism, int hUnwrappingKey, IList<byte> pWrappedKey, ICollection attrsColl, out int hKey)
    {
        // key is a local because out parameters cannot be captured by anonymous methods. hKey is
        // assigned from it after the call.
        int key = 0;
        byte[] wrapped = ToArray(pWrappedKey);
        NativeAttribute[] eAttrs = new NativeAttribute[attrsColl.Count];
        CopyAttributesToNative(attrsColl, eAttrs);
        int ret = WithMechanism(pMechanism, delegate(ref NativeMechanism m) { return PKCS11.C_UnwrapKey(hSession, ref m, hUnwrappingKey, wrapped, wrapped.Length, eAttrs, eAttrs.Length, ref key); });
        // Template buffers are freed after the unwrap, whether or not it succeeded.
        CopyAttributesToManaged(eAttrs);
        hKey = key;
        return ret;
    }

    public override int C_DigestKey(int hSession, int hKey)
    {
        return PKCS11.C_DigestKey(hSession, hKey);
    }

    public override int C_DeriveKey(int hSession, Mechanism pMechanism, int hBaseKey, ICollection pTemplate, out int phKey)
    {
        int key = 0;
        NativeAttribute[] eAttrs = new NativeAttribute[pTemplate.Count];
        CopyAttributesToNative(pTemplate, eAttrs);
        // The derived key's handle is written into the captured local and then copied to phKey.
        int ret = WithMechanism(pMechanism, delegate(ref NativeMechanism m) { return PKCS11.C_DeriveKey(hSession, ref m, hBaseKey, eAttrs, eAttrs.Length, ref key); });
        CopyAttributesToManaged(eAttrs);
        phKey = key;
        return ret;
    }

    public override int C_GenerateKey(int hSession, Mechanism pMechanism, ICollection pTemplate, out int phKey)
    {
        int key = 0;
        NativeAttribute[] eAttrs = new NativeAttribute[pTemplate.Count];
        CopyAttributesToNative(pTemplate, eAttrs);
        // Same pattern as C_DeriveKey: marshal the template, run the call inside WithMechanism,
        // free the template, then set the out handle.
        int ret = WithMechanism(pMechanism, delegate(ref NativeMechanism m) { return PKCS11.C_GenerateKey(hSession, ref m, eAttrs, eAttrs.Length, ref key); });
        CopyAttributesToManaged(eAttrs);
        phKey = key;
        return ret;
    }

    public override int C_GenerateKeyPair(int hSession, Mechanism pMechanism, ICollection pubKeyAttrsColl, ICollection priKeyAttrsColl, out int phPubKey, out int phPriKey)
    {
        int pubKey = 0, priKey = 0;
        NativeAttribute[] pubAttrs = new NativeAttribute[pubKeyAttrsColl.Count];
        NativeAttribute[] priAttrs = new NativeAttribute[priKeyAttrsColl.Count];
        // Each template gets its own native array, and both are freed after the call, whatever the
        // result.
        CopyAttributesToNative(pubKeyAttrsColl, pubAttrs);
        CopyAttributesToNative(priKeyAttrsColl, priAttrs);
        int ret = WithMechanism(pMechanism, delegate(ref NativeMechanism m) { return PKCS11.C_GenerateKeyPair(hSession, ref m, pubAttrs, pubAttrs.Length, priAttrs, priAttrs.Length, ref pubKey, ref priKey); });
        CopyAttributesToManaged(pubAttrs);
        CopyAttributesToManaged(priAttrs);
        phPubKey = pubKey;
        phPriKey = priKey;
        return ret;
    }

    public override int C_CancelFunction(int hSession)
    {
        return PKCS11.C_CancelFunction(hSession);
    }

    public override int C_GetFunctionStatus(int hSession)
    {
        return PKCS11.C_GetFunctionStatus(hSession);
    }

    public override int C_InitToken(int slotID, IList<byte> pin, string label)
    {
        byte[] data = ToArray(pin);
        // The label is space-padded to 32 characters, the PKCS#11 label width, then UTF-8 encoded.
        // Example: "abc" becomes "abc" plus 29 spaces. PadRight never shortens, so a label of 32
        // or more characters is passed unchanged.
        return PKCS11.C_InitToken(slotID, data, Length(data), Encoding.UTF8.GetBytes(label.PadRight(32)));
    }

    public override int C_GenerateRandom(int hSession, IList<byte> random, int len)
    {
        // Asks for exactly len bytes. They are appended to random only on success.
        byte[] data = new byte[len];
        int ret = PKCS11.C_GenerateRandom(hSession, data, len);
        if (ret == CryptokiException.CKR_OK)
            foreach (byte b in data)
                random.Add(b);
        return ret;
    }

    public override int C_SeedRandom(int hSession, IList<byte> pSeed)
    {
        byte[] data = ToArray(pSeed);
        return PKCS11.C_SeedRandom(hSession, data, data.Length);
    }

    public override int C_GetOperationState(int hSession, IList<byte> pOperationState)
    {
        // The saved operation state has variable size, so it is fetched with the two-call output.
        return Output(delegate(byte[] o, ref int l) { return PKCS11.C_GetOperationState(hSession, o, ref l); }, pOperationState);
    }

    public override int C_SetOperationState(int hSession, IList<byte> pOperationState, int hEncryptionKey, int hAuthenticationKey)
    {
        byte[] data = ToArray(pOperationState);
        // The state bytes are passed back as they are, with the two key handles the module may
        // need to restore it.
        return PKCS11.C_SetOperationState(hSession, data, data.Length, hEncryptionKey, hAuthenticationKey);
    }

    /// <summary>
    ///   Puts the values of a template into unmanaged memory; an attribute without a value asks for its length.
    /// </summary>
    private static void CopyAttributesToNative(ICollection attrs, NativeAttribute[] eAttrs)
    {
        // Position i in eAttrs matches the i-th attribute in attrs' enumeration order, so eAttrs
        // must be at least as long as attrs.
        int i = 0;
        foreach (ObjectAttribute attr in attrs)
        {
            object value = attr.AttributeValue;
            // The value's runtime type picks the encoding. An int becomes 4 bytes in machine
            // order, a bool one byte of 0 or 1, and a string UTF-8. Any other type is cast to
            // byte[], which throws InvalidCastException for other types. Example: true becomes
            // {1}, and 5 becomes 05 00 00 00 on a little-endian machine.
            byte[] data = value == null ? null
                : value is int ? BitConverter.GetBytes((int)value)
                : value is bool ? new byte[] { (byte)((bool)value ? 1 : 0) }
                : value is string ? Encoding.UTF8.GetBytes((string)value)
                : (byte[])value;
            eAttrs[i].type = attr.AttributeType;
            // A null value leaves pValue null and the length 0. In PKCS#11 this form asks the
            // module for the length.
            if (data != null)
            {
                eAttrs[i].pValue = NativeLibraryLoader.AllocateBuffer(data.Length);
                NativeLibraryLoader.WriteBytes(eAttrs[i].pValue, data);
                eAttrs[i].ulValueLen = data.Length;
            }
            i++;
        }
    }

    /// <summary>
    ///   Gives the attributes in attrs, when given, the values the module wrote, typed by attribute type,
    ///   and frees the unmanaged memory.
    /// </summary>
    private static void CopyAttributesToManaged(NativeAttribute[] eAttrs, ICollection attrs = null)
    {
        // Without a collection, the loop below only frees the buffers.
        IEnumerator managed = attrs == null ? null : attrs.GetEnumerator();
        for (int i = 0; i < eAttrs.Length; i++)
        {
            // MoveNext runs once per native entry before the buffer checks, which keeps the
            // managed enumerator aligned with i. Entries with no buffer, or with length -1, the
            // PKCS#11 marker for unavailable information, are skipped but still freed.
            if (managed != null && managed.MoveNext() && eAttrs[i].pValue != IntPtr.Zero && eAttrs[i].ulValueLen != -1)
            {
                int type = eAttrs[i].type;
                byte[] data = NativeLibraryLoader.ReadBytes(eAttrs[i].pValue, eAttrs[i].ulValueLen);
                ((ObjectAttribute)managed.Current).AttributeValue =
                    Array.IndexOf(ulongAttributes, type) >= 0 ? BitConverter.ToInt32(data, 0)
                    : Array.IndexOf(boolAttributes, type) >= 0 ? data[0] != 0
                    : Array.IndexOf(stringAttributes, type) >= 0 ? Encoding.UTF8.GetString(data)
                    : (object)data;
            }
            // Every entry's buffer is freed here, whether or not it was copied, so each native
            // array passes through this method once, after its native call.
            NativeLibraryLoader.FreeBuffer(ref eAttrs[i].pValue);
        }
    }

    /// <summary>
    /// Copies the mechanism type and any parameter bytes into a native struct, then runs the call.
    /// The parameter buffer is freed in finally, so it is released even if the call throws. Without
    /// a parameter, pParameter stays null and the length stays 0.
    /// </summary>
    private static int WithMechanism(Mechanism mech, MechanismCall call)
    {
        NativeMechanism native = new NativeMechanism();
        native.mechanism = mech.Type;
        if (mech.Parameter != null)
        {
            native.pParameter = NativeLibraryLoader.AllocateBuffer(mech.Parameter.Length);
            NativeLibraryLoader.WriteBytes(native.pParameter, mech.Parameter);
            native.ulParameterLen = mech.Parameter.Length;
        }
        try
        {
            return call(ref native);
        }
        finally
        {
            NativeLibraryLoader.FreeBuffer(ref native.pParameter);
        }
    }

    /// <summary>
    ///   Asks the module for the output length, then for the output, and appends it to output.
    /// </summary>
    private static int Output(OutputCall call, IList<byte> output)
    {
        int length = 0;
        // The first call passes a null buffer, so the module only reports the needed length.
        int ret = call(null, ref length);
        if (ret != CryptokiException.CKR_OK)
            return ret;
        byte[] data = new byte[length];
        // The module may lower length on the second call, so only the first length bytes are
        // appended. Example: a signer that reports 256 and writes 256 appends 256 bytes after
        // anything already in output.
        ret = call(data, ref length);
        for (int i = 0; ret == CryptokiException.CKR_OK && i < length; i++)
            output.Add(data[i]);
        return ret;
    }

    private static byte[] ToArray(IList<byte> list)
    {
        // A null list gives a null array rather than an empty one. Length and Bytes use the same
        // null handling.
        if (list == null)
            return null;
        byte[] data = new byte[list.Count];
        list.CopyTo(data, 0);
        return data;
    }

    private static int Length(byte[] data)
    {
        return data == null ? 0 : data.Length;
    }

    private static byte[] Bytes(string text)
    {
        return text == null ? null : Encoding.UTF8.GetBytes(text);
    }

    private static string Text(byte[] data)
    {
        // Fixed-width native text fields are padded with spaces or NULs, and trailing ones are
        // trimmed. Example: "Token1" followed by 26 spaces becomes "Token1".
        return Encoding.UTF8.GetString(data).TrimEnd(' ', '\0');
    }
}
