/*
 * Stand-in for the Windows COM runtime (ole32.dll), built into libole32.so for Mono.
 * Mono calls CoCreateInstance to create each engine stand-in of stubs/ (they derive from a
 * [ComImport] class); the engine's server class registers its class objects here, and
 * CDictionaryInstaller gets them back through CoGetClassObject.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

#define S_OK                0
#define E_NOINTERFACE       ((HRESULT)0x80004002)
#define E_OUTOFMEMORY       ((HRESULT)0x8007000E)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define MAX_CLASSES         64

typedef struct Unknown Unknown;
typedef struct
{
	HRESULT (*QueryInterface)(Unknown *pThis, const GUID *riid, void **ppv);
	uint32_t (*AddRef)(Unknown *pThis);
	uint32_t (*Release)(Unknown *pThis);
} UnknownVtbl;
struct Unknown { const UnknownVtbl *lpVtbl; uint32_t nRefs; };

static const GUID IID_IUnknown = {0, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};

static uint32_t AddRef(Unknown *pThis)
{
	return ++pThis->nRefs;
}

static uint32_t Release(Unknown *pThis)
{
	uint32_t nRefs = --pThis->nRefs;
	if (0 == nRefs)
		free(pThis);
	return nRefs;
}

/* A minimal object: its only interface is IUnknown. */
static HRESULT QueryInterface(Unknown *pThis, const GUID *riid, void **ppv)
{
	*ppv = NULL;
	if (0 != memcmp(riid, &IID_IUnknown, sizeof(GUID)))
		return E_NOINTERFACE;
	AddRef(pThis);
	*ppv = pThis;
	return S_OK;
}

static const UnknownVtbl s_Vtbl = {QueryInterface, AddRef, Release};

HRESULT CoCreateInstance(const GUID *rclsid, Unknown *pUnkOuter, uint32_t dwClsContext, const GUID *riid, void **ppv)
{
	Unknown *pObj = calloc(1, sizeof(Unknown));
	HRESULT hr;
	if (NULL == pObj)
		return E_OUTOFMEMORY;
	pObj->lpVtbl = &s_Vtbl;
	pObj->nRefs = 1;
	hr = QueryInterface(pObj, riid, ppv);
	Release(pObj);
	return hr;
}

/* Registered class objects, by CLSID. */
static struct { GUID clsid; Unknown *pUnk; } s_Classes[MAX_CLASSES];
static int s_nClasses;

HRESULT CoRegisterClassObject(const GUID *rclsid, Unknown *pUnk, uint32_t dwClsContext, uint32_t flags, uint32_t *lpdwRegister)
{
	if (MAX_CLASSES == s_nClasses)
		return E_OUTOFMEMORY;
	pUnk->lpVtbl->AddRef(pUnk);
	s_Classes[s_nClasses].clsid = *rclsid;
	s_Classes[s_nClasses].pUnk = pUnk;
	*lpdwRegister = ++s_nClasses;
	return S_OK;
}

/* Hands out the class object itself: its managed interfaces are reached by the caller's cast. */
HRESULT CoGetClassObject(const GUID *rclsid, uint32_t dwClsContext, void *pServerInfo, const GUID *riid, void **ppv)
{
	int i;
	*ppv = NULL;
	for (i = s_nClasses - 1; i >= 0; i--)
	{
		if (0 == memcmp(&s_Classes[i].clsid, rclsid, sizeof(GUID)))
		{
			s_Classes[i].pUnk->lpVtbl->AddRef(s_Classes[i].pUnk);
			*ppv = s_Classes[i].pUnk;
			return S_OK;
		}
	}
	return REGDB_E_CLASSNOTREG;
}

/* Nothing is loaded from other libraries, so nothing is freed. */
void CoFreeUnusedLibraries(void)
{
}
