/* Stand-in for a token's Windows-ABI PKCS#11 driver (v2.20: 32-bit CK_ULONG, structures packed
   to 1 byte). It hands each call on to SoftHSM2, or to the module named by PKCS11STUB_MODULE,
   converting the types both ways. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <p11-kit/pkcs11.h>

typedef uint32_t U;
#pragma pack(push, 1)
typedef struct { CK_VERSION cv; CK_UTF8CHAR man[32]; U flags; CK_UTF8CHAR desc[32]; CK_VERSION lv; } W_INFO;
typedef struct { CK_UTF8CHAR desc[64], man[32]; U flags; CK_VERSION hw, fw; } W_SLOT_INFO;
typedef struct {
	CK_UTF8CHAR label[32], man[32], model[16], serial[16];
	U flags, maxSess, sess, maxRw, rw, maxPin, minPin, totPub, freePub, totPriv, freePriv;
	CK_VERSION hw, fw;
	CK_UTF8CHAR time[16];
} W_TOKEN_INFO;
typedef struct { U slot, state, flags, err; } W_SESSION_INFO;
typedef struct { U min, max, flags; } W_MECHANISM_INFO;
typedef struct { U type; void *p; U len; } W_ATTRIBUTE, W_MECHANISM;
typedef struct { CK_CREATEMUTEX c; CK_DESTROYMUTEX d; CK_LOCKMUTEX l; CK_UNLOCKMUTEX u; U flags; void *res; } W_INIT_ARGS;
typedef struct { CK_VERSION version; void *f[68]; } W_FUNCTION_LIST;
#pragma pack(pop)

/* the exports take the PKCS#11 names, which the header already gives the native prototypes */
#define FN(name, args) CK_RV W_##name args __asm__(#name); CK_RV W_##name args
#define LOAD if (!F && !load()) return CKR_GENERAL_ERROR
/* a caller's U *p as a CK_ULONG p##w: LP passes it on, LB writes it back */
#define L(p) CK_ULONG p##w = p ? *p : 0
#define LP(p) (p ? &p##w : NULL)
#define LB(p) if (p) *p = (U)p##w

static CK_FUNCTION_LIST *F;

static int load(void)
{
	const char *path = getenv("PKCS11STUB_MODULE");
	void *h = dlopen(path ? path : "/usr/lib/softhsm/libsofthsm2.so", RTLD_NOW | RTLD_LOCAL | RTLD_DEEPBIND);
	CK_C_GetFunctionList get = h ? (CK_C_GetFunctionList)dlsym(h, "C_GetFunctionList") : NULL;
	if (!get || get(&F) != CKR_OK) {
		fprintf(stderr, "pkcs11stub: %s\n", h ? "no function list" : dlerror());
		F = NULL;
	}
	return F != NULL;
}

static void narrow(void *d, const CK_ULONG *s, CK_ULONG n)
{
	for (CK_ULONG i = 0; i < n; i++) {
		U x = (U)s[i];
		memcpy((char *)d + 4 * i, &x, 4);
	}
}

static void widen(CK_ULONG *d, const void *s, CK_ULONG n)
{
	for (CK_ULONG i = 0; i < n; i++) {
		U x;
		memcpy(&x, (const char *)s + 4 * i, 4);
		d[i] = x;
	}
}

static CK_ULONG *ubuf(const void *p, CK_ULONG n)
{
	return p ? calloc(n + 1, sizeof(CK_ULONG)) : NULL;
}

/* attributes whose value is a CK_ULONG, or an array of them */
static int ulattr(CK_ATTRIBUTE_TYPE t)
{
	switch (t) {
	case CKA_CLASS: case CKA_CERTIFICATE_TYPE: case CKA_CERTIFICATE_CATEGORY: case CKA_JAVA_MIDP_SECURITY_DOMAIN:
	case CKA_NAME_HASH_ALGORITHM: case CKA_KEY_TYPE: case CKA_MODULUS_BITS: case CKA_PRIME_BITS: case CKA_SUB_PRIME_BITS:
	case CKA_VALUE_BITS: case CKA_VALUE_LEN: case CKA_KEY_GEN_MECHANISM: case CKA_AUTH_PIN_FLAGS:
	case CKA_OTP_FORMAT: case CKA_OTP_LENGTH: case CKA_OTP_TIME_INTERVAL: case CKA_OTP_CHALLENGE_REQUIREMENT:
	case CKA_OTP_TIME_REQUIREMENT: case CKA_OTP_COUNTER_REQUIREMENT: case CKA_OTP_PIN_REQUIREMENT:
	case CKA_HW_FEATURE_TYPE: case CKA_PIXEL_X: case CKA_PIXEL_Y: case CKA_RESOLUTION: case CKA_CHAR_ROWS:
	case CKA_CHAR_COLUMNS: case CKA_BITS_PER_PIXEL: case CKA_MECHANISM_TYPE: case CKA_ALLOWED_MECHANISMS:
		return 1;
	}
	return 0;
}

/* a caller's template as a native one, CK_ULONG values widened into space after the array */
static CK_ATTRIBUTE *tin(const W_ATTRIBUTE *w, U n)
{
	size_t extra = 0;
	if (!w)
		return NULL;
	for (U i = 0; i < n; i++)
		if (ulattr(w[i].type) && w[i].p)
			extra += w[i].len / 4 * sizeof(CK_ULONG);
	CK_ATTRIBUTE *a = malloc(n * sizeof *a + extra + 1);
	CK_ULONG *v = (CK_ULONG *)(a + n);
	for (U i = 0; i < n; i++) {
		a[i].type = w[i].type;
		a[i].pValue = w[i].p;
		a[i].ulValueLen = w[i].len;
		if (ulattr(w[i].type)) {
			a[i].ulValueLen = w[i].len / 4 * sizeof(CK_ULONG);
			if (w[i].p) {
				a[i].pValue = v;
				widen(v, w[i].p, w[i].len / 4);
				v += w[i].len / 4;
			}
		}
	}
	return a;
}

/* the lengths and CK_ULONG values the module gave back, in the caller's template */
static void tout(W_ATTRIBUTE *w, const CK_ATTRIBUTE *a, U n)
{
	for (U i = 0; w && i < n; i++) {
		w[i].len = (U)a[i].ulValueLen;
		if (ulattr(a[i].type) && a[i].ulValueLen != CK_UNAVAILABLE_INFORMATION) {
			if (w[i].p)
				narrow(w[i].p, a[i].pValue, a[i].ulValueLen / sizeof(CK_ULONG));
			w[i].len = a[i].ulValueLen / sizeof(CK_ULONG) * 4;
		}
	}
}

static CK_MECHANISM *mech(const W_MECHANISM *w, CK_MECHANISM *m)
{
	if (!w)
		return NULL;
	m->mechanism = w->type;
	m->pParameter = w->p;
	m->ulParameterLen = w->len;
	return m;
}

/* the shapes many functions share */
static CK_RV io(CK_C_Encrypt f, U s, CK_BYTE *in, U inLen, CK_BYTE *out, U *outLen)
{
	L(outLen);
	CK_RV rv = f(s, in, inLen, out, LP(outLen));
	LB(outLen);
	return rv;
}

static CK_RV o(CK_C_EncryptFinal f, U s, CK_BYTE *out, U *outLen)
{
	L(outLen);
	CK_RV rv = f(s, out, LP(outLen));
	LB(outLen);
	return rv;
}

#define H(name) FN(name, (U s)) { LOAD; return F->name(s); }
#define IO(name) FN(name, (U s, CK_BYTE *i, U il, CK_BYTE *p, U *pl)) { LOAD; return io(F->name, s, i, il, p, pl); }
#define O(name) FN(name, (U s, CK_BYTE *p, U *pl)) { LOAD; return o(F->name, s, p, pl); }
#define I(name) FN(name, (U s, CK_BYTE *p, U pl)) { LOAD; return F->name(s, p, pl); }
#define MK(name) FN(name, (U s, W_MECHANISM *pm, U k)) { LOAD; CK_MECHANISM m; return F->name(s, mech(pm, &m), k); }

static W_FUNCTION_LIST list;

FN(C_Initialize, (W_INIT_ARGS *w))
{
	LOAD;
	CK_C_INITIALIZE_ARGS a;
	if (!w)
		return F->C_Initialize(NULL);
	a.CreateMutex = w->c;
	a.DestroyMutex = w->d;
	a.LockMutex = w->l;
	a.UnlockMutex = w->u;
	a.flags = w->flags;
	a.pReserved = w->res;
	return F->C_Initialize(&a);
}

FN(C_Finalize, (void *r)) { LOAD; return F->C_Finalize(r); }

FN(C_GetInfo, (W_INFO *w))
{
	LOAD;
	CK_INFO n;
	CK_RV rv = F->C_GetInfo(w ? &n : NULL);
	if (rv == CKR_OK) {
		w->cv = n.cryptokiVersion;
		memcpy(w->man, n.manufacturerID, 32);
		w->flags = n.flags;
		memcpy(w->desc, n.libraryDescription, 32);
		w->lv = n.libraryVersion;
	}
	return rv;
}

FN(C_GetFunctionList, (W_FUNCTION_LIST **pp))
{
	LOAD;
	if (!pp)
		return CKR_ARGUMENTS_BAD;
	*pp = &list;
	return CKR_OK;
}

FN(C_GetSlotList, (CK_BBOOL present, U *p, U *count))
{
	LOAD;
	L(count);
	CK_ULONG *t = ubuf(p, countw);
	CK_RV rv = F->C_GetSlotList(present, t, LP(count));
	if (rv == CKR_OK && p)
		narrow(p, t, countw);
	LB(count);
	free(t);
	return rv;
}

FN(C_GetSlotInfo, (U slot, W_SLOT_INFO *w))
{
	LOAD;
	CK_SLOT_INFO n;
	CK_RV rv = F->C_GetSlotInfo(slot, w ? &n : NULL);
	if (rv == CKR_OK) {
		memcpy(w->desc, n.slotDescription, 64);
		memcpy(w->man, n.manufacturerID, 32);
		w->flags = n.flags;
		w->hw = n.hardwareVersion;
		w->fw = n.firmwareVersion;
	}
	return rv;
}

FN(C_GetTokenInfo, (U slot, W_TOKEN_INFO *w))
{
	LOAD;
	CK_TOKEN_INFO n;
	CK_RV rv = F->C_GetTokenInfo(slot, w ? &n : NULL);
	if (rv == CKR_OK) {
		memcpy(w->label, n.label, 32);
		memcpy(w->man, n.manufacturerID, 32);
		memcpy(w->model, n.model, 16);
		memcpy(w->serial, n.serialNumber, 16);
		w->flags = n.flags;
		w->maxSess = n.ulMaxSessionCount;
		w->sess = n.ulSessionCount;
		w->maxRw = n.ulMaxRwSessionCount;
		w->rw = n.ulRwSessionCount;
		w->maxPin = n.ulMaxPinLen;
		w->minPin = n.ulMinPinLen;
		w->totPub = n.ulTotalPublicMemory;
		w->freePub = n.ulFreePublicMemory;
		w->totPriv = n.ulTotalPrivateMemory;
		w->freePriv = n.ulFreePrivateMemory;
		w->hw = n.hardwareVersion;
		w->fw = n.firmwareVersion;
		memcpy(w->time, n.utcTime, 16);
	}
	return rv;
}

FN(C_GetMechanismList, (U slot, U *p, U *count))
{
	LOAD;
	L(count);
	CK_ULONG *t = ubuf(p, countw);
	CK_RV rv = F->C_GetMechanismList(slot, t, LP(count));
	if (rv == CKR_OK && p)
		narrow(p, t, countw);
	LB(count);
	free(t);
	return rv;
}

FN(C_GetMechanismInfo, (U slot, U type, W_MECHANISM_INFO *w))
{
	LOAD;
	CK_MECHANISM_INFO n = { 0 };
	CK_RV rv = F->C_GetMechanismInfo(slot, type, w ? &n : NULL);
	if (rv == CKR_OK) {
		w->min = n.ulMinKeySize;
		w->max = n.ulMaxKeySize;
		w->flags = n.flags;
	}
	return rv;
}

FN(C_InitToken, (U slot, CK_UTF8CHAR *pin, U len, CK_UTF8CHAR *label)) { LOAD; return F->C_InitToken(slot, pin, len, label); }
I(C_InitPIN)
FN(C_SetPIN, (U s, CK_UTF8CHAR *o, U ol, CK_UTF8CHAR *n, U nl)) { LOAD; return F->C_SetPIN(s, o, ol, n, nl); }

FN(C_OpenSession, (U slot, U flags, void *app, CK_NOTIFY notify, U *ps))
{
	LOAD;
	L(ps);
	CK_RV rv = F->C_OpenSession(slot, flags, app, notify, LP(ps));
	LB(ps);
	return rv;
}

H(C_CloseSession)
H(C_CloseAllSessions)

FN(C_GetSessionInfo, (U s, W_SESSION_INFO *w))
{
	LOAD;
	CK_SESSION_INFO n;
	CK_RV rv = F->C_GetSessionInfo(s, w ? &n : NULL);
	if (rv == CKR_OK) {
		w->slot = n.slotID;
		w->state = n.state;
		w->flags = n.flags;
		w->err = n.ulDeviceError;
	}
	return rv;
}

O(C_GetOperationState)
FN(C_SetOperationState, (U s, CK_BYTE *p, U pl, U ek, U ak)) { LOAD; return F->C_SetOperationState(s, p, pl, ek, ak); }
FN(C_Login, (U s, U user, CK_UTF8CHAR *pin, U len)) { LOAD; return F->C_Login(s, user, pin, len); }
H(C_Logout)

FN(C_CreateObject, (U s, W_ATTRIBUTE *t, U n, U *ph))
{
	LOAD;
	L(ph);
	CK_ATTRIBUTE *a = tin(t, n);
	CK_RV rv = F->C_CreateObject(s, a, n, LP(ph));
	LB(ph);
	free(a);
	return rv;
}

FN(C_CopyObject, (U s, U obj, W_ATTRIBUTE *t, U n, U *ph))
{
	LOAD;
	L(ph);
	CK_ATTRIBUTE *a = tin(t, n);
	CK_RV rv = F->C_CopyObject(s, obj, a, n, LP(ph));
	LB(ph);
	free(a);
	return rv;
}

FN(C_DestroyObject, (U s, U obj)) { LOAD; return F->C_DestroyObject(s, obj); }

FN(C_GetObjectSize, (U s, U obj, U *size))
{
	LOAD;
	L(size);
	CK_RV rv = F->C_GetObjectSize(s, obj, LP(size));
	LB(size);
	return rv;
}

FN(C_GetAttributeValue, (U s, U obj, W_ATTRIBUTE *t, U n))
{
	LOAD;
	CK_ATTRIBUTE *a = tin(t, n);
	CK_RV rv = F->C_GetAttributeValue(s, obj, a, n);
	tout(t, a, n);
	free(a);
	return rv;
}

FN(C_SetAttributeValue, (U s, U obj, W_ATTRIBUTE *t, U n))
{
	LOAD;
	CK_ATTRIBUTE *a = tin(t, n);
	CK_RV rv = F->C_SetAttributeValue(s, obj, a, n);
	free(a);
	return rv;
}

FN(C_FindObjectsInit, (U s, W_ATTRIBUTE *t, U n))
{
	LOAD;
	CK_ATTRIBUTE *a = tin(t, n);
	CK_RV rv = F->C_FindObjectsInit(s, a, n);
	free(a);
	return rv;
}

FN(C_FindObjects, (U s, U *p, U max, U *count))
{
	LOAD;
	L(count);
	CK_ULONG *t = ubuf(p, max);
	CK_RV rv = F->C_FindObjects(s, t, max, LP(count));
	if (rv == CKR_OK && p)
		narrow(p, t, countw);
	LB(count);
	free(t);
	return rv;
}

H(C_FindObjectsFinal)
MK(C_EncryptInit)
IO(C_Encrypt)
IO(C_EncryptUpdate)
O(C_EncryptFinal)
MK(C_DecryptInit)
IO(C_Decrypt)
IO(C_DecryptUpdate)
O(C_DecryptFinal)
FN(C_DigestInit, (U s, W_MECHANISM *pm)) { LOAD; CK_MECHANISM m; return F->C_DigestInit(s, mech(pm, &m)); }
IO(C_Digest)
I(C_DigestUpdate)
FN(C_DigestKey, (U s, U k)) { LOAD; return F->C_DigestKey(s, k); }
O(C_DigestFinal)
MK(C_SignInit)
IO(C_Sign)
I(C_SignUpdate)
O(C_SignFinal)
MK(C_SignRecoverInit)
IO(C_SignRecover)
MK(C_VerifyInit)
FN(C_Verify, (U s, CK_BYTE *d, U dl, CK_BYTE *sig, U sl)) { LOAD; return F->C_Verify(s, d, dl, sig, sl); }
I(C_VerifyUpdate)
I(C_VerifyFinal)
MK(C_VerifyRecoverInit)
IO(C_VerifyRecover)
IO(C_DigestEncryptUpdate)
IO(C_DecryptDigestUpdate)
IO(C_SignEncryptUpdate)
IO(C_DecryptVerifyUpdate)

FN(C_GenerateKey, (U s, W_MECHANISM *pm, W_ATTRIBUTE *t, U n, U *ph))
{
	LOAD;
	CK_MECHANISM m;
	L(ph);
	CK_ATTRIBUTE *a = tin(t, n);
	CK_RV rv = F->C_GenerateKey(s, mech(pm, &m), a, n, LP(ph));
	LB(ph);
	free(a);
	return rv;
}

FN(C_GenerateKeyPair, (U s, W_MECHANISM *pm, W_ATTRIBUTE *pt, U pn, W_ATTRIBUTE *vt, U vn, U *pub, U *priv))
{
	LOAD;
	CK_MECHANISM m;
	L(pub);
	L(priv);
	CK_ATTRIBUTE *a = tin(pt, pn), *b = tin(vt, vn);
	CK_RV rv = F->C_GenerateKeyPair(s, mech(pm, &m), a, pn, b, vn, LP(pub), LP(priv));
	LB(pub);
	LB(priv);
	free(a);
	free(b);
	return rv;
}

FN(C_WrapKey, (U s, W_MECHANISM *pm, U wk, U k, CK_BYTE *p, U *pl))
{
	LOAD;
	CK_MECHANISM m;
	L(pl);
	CK_RV rv = F->C_WrapKey(s, mech(pm, &m), wk, k, p, LP(pl));
	LB(pl);
	return rv;
}

FN(C_UnwrapKey, (U s, W_MECHANISM *pm, U uk, CK_BYTE *p, U pl, W_ATTRIBUTE *t, U n, U *ph))
{
	LOAD;
	CK_MECHANISM m;
	L(ph);
	CK_ATTRIBUTE *a = tin(t, n);
	CK_RV rv = F->C_UnwrapKey(s, mech(pm, &m), uk, p, pl, a, n, LP(ph));
	LB(ph);
	free(a);
	return rv;
}

FN(C_DeriveKey, (U s, W_MECHANISM *pm, U bk, W_ATTRIBUTE *t, U n, U *ph))
{
	LOAD;
	CK_MECHANISM m;
	L(ph);
	CK_ATTRIBUTE *a = tin(t, n);
	CK_RV rv = F->C_DeriveKey(s, mech(pm, &m), bk, a, n, LP(ph));
	LB(ph);
	free(a);
	return rv;
}

I(C_SeedRandom)
I(C_GenerateRandom)
H(C_GetFunctionStatus)
H(C_CancelFunction)

FN(C_WaitForSlotEvent, (U flags, U *slot, void *r))
{
	LOAD;
	L(slot);
	CK_RV rv = F->C_WaitForSlotEvent(flags, LP(slot), r);
	LB(slot);
	return rv;
}

static W_FUNCTION_LIST list = { { 2, 20 }, {
	W_C_Initialize, W_C_Finalize, W_C_GetInfo, W_C_GetFunctionList, W_C_GetSlotList, W_C_GetSlotInfo,
	W_C_GetTokenInfo, W_C_GetMechanismList, W_C_GetMechanismInfo, W_C_InitToken, W_C_InitPIN, W_C_SetPIN,
	W_C_OpenSession, W_C_CloseSession, W_C_CloseAllSessions, W_C_GetSessionInfo, W_C_GetOperationState,
	W_C_SetOperationState, W_C_Login, W_C_Logout, W_C_CreateObject, W_C_CopyObject, W_C_DestroyObject,
	W_C_GetObjectSize, W_C_GetAttributeValue, W_C_SetAttributeValue, W_C_FindObjectsInit, W_C_FindObjects,
	W_C_FindObjectsFinal, W_C_EncryptInit, W_C_Encrypt, W_C_EncryptUpdate, W_C_EncryptFinal, W_C_DecryptInit,
	W_C_Decrypt, W_C_DecryptUpdate, W_C_DecryptFinal, W_C_DigestInit, W_C_Digest, W_C_DigestUpdate,
	W_C_DigestKey, W_C_DigestFinal, W_C_SignInit, W_C_Sign, W_C_SignUpdate, W_C_SignFinal,
	W_C_SignRecoverInit, W_C_SignRecover, W_C_VerifyInit, W_C_Verify, W_C_VerifyUpdate, W_C_VerifyFinal,
	W_C_VerifyRecoverInit, W_C_VerifyRecover, W_C_DigestEncryptUpdate, W_C_DecryptDigestUpdate,
	W_C_SignEncryptUpdate, W_C_DecryptVerifyUpdate, W_C_GenerateKey, W_C_GenerateKeyPair, W_C_WrapKey,
	W_C_UnwrapKey, W_C_DeriveKey, W_C_SeedRandom, W_C_GenerateRandom, W_C_GetFunctionStatus,
	W_C_CancelFunction, W_C_WaitForSlotEvent } };
