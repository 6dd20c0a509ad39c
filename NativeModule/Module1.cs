/*
 * Module1 gathers the native-call declarations and helpers behind a mixed managed/native
 * monitoring module, covering Win32, COM, CRT, PDH and WTS entry points plus fixed-address static
 * state for module startup and exit. Most helpers take a pointer to a native struct whose first
 * eight bytes hold either a raw pointer or a GCHandle in pointer form; they read, free or zero
 * that field. A second group maps managed types and Hyper-V guest states to monitor enums and
 * turns collected guest indicators into Normal/Warning/Critical health states. Startup runs
 * through InitializeLanguageSupport, which raises the alh counter before calling byc;
 * OnProcessExit and ReleaseOnFailure lower it and call byf once it reaches zero.
 * EnsureModuleHandle and DecrementInitDepth must be called in pairs around use of the module lock
 * object returned by byp.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using LanreNo.Commander.Extendibility.Monitor;
using LanreNo.Manager;
using LanreNo.Manager.Config;
using LanreNo.Manager.HyperVManagementService;
using LanreNo.Manager.PerformanceDataProvider;
using LanreNo.Manager.PropertyBackedDataProvider;
using ValueType = LanreNo.Commander.Extendibility.Monitor.ValueType;

internal partial class Module1
{
	/// <summary>
	/// FixedAddressValueType keeps each static below at one address for the life of the application
	/// domain, so a raw pointer taken to it stays valid; several are only read or written by name
	/// through the startup and exit helpers further down.
	/// </summary>
	[FixedAddressValueType]
	internal static a.fn ExitFunctionTable;

	[FixedAddressValueType]
	internal static a.fo ExitRegistrationTable;

	[FixedAddressValueType]
	internal static a.fp StartupLockState;

	[FixedAddressValueType]
	internal static a.fp ShutdownLockState;

	[FixedAddressValueType]
	internal static a.fp ThreadLockState;

	[FixedAddressValueType]
	internal static a.fo HandlerRegistry;

	[FixedAddressValueType]
	internal static a.fn ModuleInitializer;

	[FixedAddressValueType]
	internal static a.fo TypeInfoRegistry;

	[FixedAddressValueType]
	internal static a.fq ExceptionSlotTable;

	[FixedAddressValueType]
	internal static a.fn ArrayDescriptorCache;

	[FixedAddressValueType]
	internal static a.fn StringBufferPool;

	[FixedAddressValueType]
	internal static a.fn VariantPool;

	[FixedAddressValueType]
	internal static a.fn ResourcePool;

	[FixedAddressValueType]
	internal static a.fn UnicodeConverter;

	[FixedAddressValueType]
	internal static a.fn ProcessState;

	[FixedAddressValueType]
	internal static a.fn ThreadState;

	[FixedAddressValueType]
	internal static a.fq ExitCallbackList;

	[FixedAddressValueType]
	internal static a.fo ShutdownHandlerTable;

	[FixedAddressValueType]
	internal static a.fq CriticalSectionTable;

	/// <summary>
	/// Set back to Uninitialized by ResetProgressState; the other three b.Progress.State fields
	/// below each have their own reset method.
	/// </summary>
	[FixedAddressValueType]
	internal static b.Progress.State ProgressState;

	/// <summary>
	/// Cleared by ResetInitialized.
	/// </summary>
	[FixedAddressValueType]
	internal static bool IsInitialized;

	[FixedAddressValueType]
	internal static b.Progress.State ProgressStateBackup;

	[FixedAddressValueType]
	internal static b.Progress.State ProgressStateCurrent;

	/// <summary>
	/// OnProcessExit swaps this from 0 to 1 with Interlocked.Exchange, so its exit work runs once
	/// per process; ResetExitCounter writes 0 again.
	/// </summary>
	[FixedAddressValueType]
	internal static int ExitCallbackGuard;

	/// <summary>
	/// While this is zero OnProcessExit does nothing at all; ResetInitCounter sets it to zero.
	/// </summary>
	[FixedAddressValueType]
	internal static int ExitRequestCount;

	[FixedAddressValueType]
	internal static b.Progress.State ProgressStateLast;

	/// <summary>
	/// Capacity of the app-domain exit list in entries; _initatexit_app_domain sets 32, matching
	/// the 256 bytes it allocates at 8 bytes per function pointer.
	/// </summary>
	[FixedAddressValueType]
	internal static ulong __exit_list_size_app_domain;

	/// <summary>
	/// Start of the app-domain exit list, stored in the encoded form returned by _encode_pointer,
	/// so it must pass through _decode_pointer before it is dereferenced.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe delegate*<void>* __onexitbegin_app_domain;

	/// <summary>
	/// End of the used part of the exit list; equal to the start right after
	/// _initatexit_app_domain, which means the list is empty.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe delegate*<void>* __onexitend_app_domain;

	/// <summary>
	/// Nesting count for EnsureModuleHandle; it is reset to 0 when a new lock object is created and
	/// DecrementInitDepth calls byq when it falls back to 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int InitializationDepth;

	/// <summary>
	/// Raw GCHandle pointer turned back into a GCHandle by GetModuleValueType; EnsureModuleHandle
	/// sets it to null before handing a new object to byo.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe void* ModuleHandleToken;

	/// <summary>
	/// For each DllImport below, SetLastError = true makes the runtime capture the thread's
	/// last-error value right after the call, and SuppressUnmanagedCodeSecurity skips the per-call
	/// permission stack walk; pointer arguments are passed through unchanged.
	/// </summary>
	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int _purecall();

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void LeaveCriticalSection(_RTL_CRITICAL_SECTION* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void EnterCriticalSection(_RTL_CRITICAL_SECTION* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* __RTtypeid(void* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe static extern bool TypeInfoEquals(type_info* p0, type_info* p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int VariantCopy(tagVARIANT* p0, tagVARIANT* p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern std.exception* ConstructException(std.exception* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern std.ft* ConstructStdFt(std.ft* p0, sbyte* p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern sbyte* GetStdFtMessage(std.ft* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern std.ft* ConstructStdFt(std.ft* p0, std.ft* p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void DestroyStdFt(std.ft* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern std.exception* ConstructException(std.exception* p0, sbyte** p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void DestroyException(std.exception* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern std.exception* ConstructException(std.exception* p0, std.exception* p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void _invalid_parameter_noinfo();

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void __CxxUnregisterExceptionObject(void* p0, int p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int __CxxQueryExceptionSize();

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int __CxxDetectRethrow(void* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int __CxxRegisterExceptionObject(void* p0, void* p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int SafeArrayUnaccessData(tagSAFEARRAY* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int SafeArrayAccessData(tagSAFEARRAY* p0, void** p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* @new(ulong p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void DeleteCriticalSection(_RTL_CRITICAL_SECTION* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void InitializeCriticalSection(_RTL_CRITICAL_SECTION* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int VariantClear(tagVARIANT* p0);

	/// <summary>
	/// Returns an errno-style int with 0 for success; MoveMemoryChecked turns the nonzero results
	/// into atz calls.
	/// </summary>
	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int memmove_s(void* p0, ulong p1, void* p2, ulong p3);

	/// <summary>
	/// Returns an errno-style int with 0 for success; CopyWideChars and CopyMemoryChecked map its
	/// result codes onto atz calls.
	/// </summary>
	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int memcpy_s(void* p0, ulong p1, void* p2, ulong p3);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void DeleteArray(void* p0);

	/// <summary>
	/// One-argument delete used by every Delete...Buffer and Deallocate... helper; it is separate
	/// from the two-argument overload further down, which has an empty body.
	/// </summary>
	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void delete(void* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int _wcslwr_s(char* p0, ulong p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern char* wcsstr(char* p0, char* p1);

	/// <summary>
	/// Declared without DllImport; PreserveSig keeps the native return value as the method result
	/// instead of translating it into an exception.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern HINSTANCE__* GetResourceInstance(ATL.CAtlBaseModule* p0, int p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern HRSRC__* FindResourceExW(HINSTANCE__* p0, char* p1, char* p2, ushort p3);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern HRSRC__* FindResourceW(HINSTANCE__* p0, char* p1, char* p2);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* LoadResource(HINSTANCE__* p0, HRSRC__* p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* LockResource(void* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern uint SizeofResource(HINSTANCE__* p0, HRSRC__* p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* NewArray(ulong p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* __RTDynamicCast(void* p0, int p1, void* p2, void* p3, int p4);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int VariantChangeType(tagVARIANT* p0, tagVARIANT* p1, ushort p2, ushort p3);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* LocalFree(void* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int _vscwprintf(char* p0, sbyte* p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int vswprintf_s(char* p0, ulong p1, char* p2, sbyte* p3);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int CoCreateInstance(_GUID* p0, IUnknown* p1, uint p2, _GUID* p3, void** p4);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int CoSetProxyBlanket(IUnknown* p0, uint p1, uint p2, char* p3, uint p4, uint p5, void* p6, uint p7);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern char* SysAllocStringLen(char* p0, uint p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern uint SysStringLen(char* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int lstrlenW(char* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void SysFreeString(char* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern char* SysAllocString(char* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void VariantInit(tagVARIANT* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void _com_issue_error(int p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern ulong wcsnlen(char* p0, ulong p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int SafeArrayUnlock(tagSAFEARRAY* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int SafeArrayLock(tagSAFEARRAY* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern tagSAFEARRAY* SafeArrayCreate(ushort p0, uint p1, tagSAFEARRAYBOUND* p2);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int SafeArrayGetUBound(tagSAFEARRAY* p0, uint p1, int* p2);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int SafeArrayGetLBound(tagSAFEARRAY* p0, uint p1, int* p2);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern ulong wcscspn(char* p0, char* p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern ulong wcsspn(char* p0, char* p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int _wcsicmp(char* p0, char* p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int UuidFromStringW(ushort* p0, _GUID* p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int _wtoi(char* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int SafeArrayDestroy(tagSAFEARRAY* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern tagSAFEARRAY* SafeArrayCreateVector(ushort p0, int p1, uint p2);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int SafeArrayCopy(tagSAFEARRAY* p0, tagSAFEARRAY** p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int SafeArrayGetVartype(tagSAFEARRAY* p0, ushort* p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int RpcStringFreeW(ushort** p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int UuidToStringW(_GUID* p0, ushort** p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern uint GetCurrentThreadId();

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int GetQueuedCompletionStatus(void* p0, uint* p1, ulong* p2, _OVERLAPPED** p3, uint p4);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* _recalloc(void* p0, ulong p1, ulong p2);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int PostQueuedCompletionStatus(void* p0, uint p1, ulong p2, _OVERLAPPED* p3);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void RaiseException(uint p0, uint p1, uint p2, ulong* p3);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* CreateIoCompletionPort(void* p0, void* p1, ulong p2, uint p3);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void Sleep(uint p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern uint GetTickCount();

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int SetThreadToken(void** p0, void* p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void CoUninitialize();

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int CoInitializeEx(void* p0, uint p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void WTSFreeMemory(void* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int _wcsnicmp(char* p0, char* p1, ulong p2);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int WTSEnumerateProcessesW(void* p0, uint p1, uint p2, _WTS_PROCESS_INFOW** p3, uint* p4);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int TerminateThread(void* p0, uint p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int GetExitCodeThread(void* p0, uint* p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern uint WaitForSingleObject(void* p0, uint p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int SetEvent(void* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern uint ResumeThread(void* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern uint GetLastError();

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int ResetEvent(void* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int SetThreadPriority(void* p0, int p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int CloseHandle(void* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* CreateEventW(_SECURITY_ATTRIBUTES* p0, int p1, int p2, char* p3);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void free(void* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void GetSystemInfo(_SYSTEM_INFO* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int DuplicateToken(void* p0, _SECURITY_IMPERSONATION_LEVEL p1, void** p2);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int LogonUserW(char* p0, char* p1, char* p2, uint p3, uint p4, void** p5);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int PdhGetFormattedCounterArrayW(void* p0, uint p1, uint* p2, uint* p3, _PDH_FMT_COUNTERVALUE_ITEM_W* p4);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int PdhGetFormattedCounterValue(void* p0, uint p1, uint* p2, _PDH_FMT_COUNTERVALUE* p3);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int PdhAddCounterW(void* p0, char* p1, ulong p2, void** p3);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int PdhMakeCounterPathW(_PDH_COUNTER_PATH_ELEMENTS_W* p0, char* p1, uint* p2, uint p3);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int PdhLookupPerfNameByIndexW(char* p0, uint p1, char* p2, uint* p3);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int RegCloseKey(HKEY__* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int _wtol(char* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int RegQueryValueExW(HKEY__* p0, char* p1, uint* p2, uint* p3, byte* p4, uint* p5);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int RegConnectRegistryW(char* p0, HKEY__* p1, HKEY__** p2);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern ushort GetSystemDefaultLangID();

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int GetComputerNameW(char* p0, uint* p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int PdhOpenQueryW(char* p0, ulong p1, void** p2);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int PdhCloseQuery(void* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int PdhCollectQueryData(void* p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* _getFiberPtrId();

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void _amsg_exit(int p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void __security_init_cookie();

	/// <summary>
	/// InitializeLanguageSupport passes the message currently held in the language-support GCHandle
	/// together with the caught exception.
	/// </summary>
	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void ThrowLoadFailure(string p0, Exception p1);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void ThrowLoadFailure(string p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void AbortModuleLoad();

	/// <summary>
	/// ReleaseOnFailure uses this when its own cleanup throws, pairing the original load exception
	/// with the new one.
	/// </summary>
	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void ThrowNestedLoadFailure(Exception p0, Exception p1);

	/// <summary>
	/// ReportUnloadRegistrationFailure registers OnProcessExit through this.
	/// </summary>
	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void RegisterUnloadHandler(EventHandler p0);

	/// <summary>
	/// RunExitCallbacks calls this only while alk is set, then marks native startup as
	/// uninitialized.
	/// </summary>
	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void _cexit();

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void terminate();

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

	/// <summary>
	/// _initatexit_m and _initatexit_app_domain store only the encoded form of their exit-list
	/// pointer.
	/// </summary>
	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* _encode_pointer(void* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* _decode_pointer(void* p0);

	[DllImport("", EntryPoint = "", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* _encoded_null();

	internal unsafe static void SetMonitoredValue(MonitoredObject* self, ATL.CComVariant* value, char* pszName)
	{
	}

	internal unsafe static void ClearMonitoredValue(MonitoredObject* self, char* pszName)
	{
	}

	/// <summary>
	/// Returns Single no matter which property the pointer refers to.
	/// </summary>
	internal unsafe static ValueType GetGuestCpuValueType(GuestPerformanceDataProvider.GuestCPUProperty* self)
	{
		return ValueType.Single;
	}

	/// <summary>
	/// The first eight bytes of the struct hold a GCHandle in pointer form; freeing it lets its
	/// target be collected, and zeroing the field leaves no stale handle value behind for a later
	/// call to reuse.
	/// </summary>
	internal unsafe static void FreeAddEntityHandle(AddEntityToList* self)
	{
		IntPtr intPtr = new IntPtr(*(long*)self);
		((GCHandle)intPtr).Free();
		*(long*)self = 0L;
	}

	/// <summary>
	/// Same free-then-zero sequence as FreeAddEntityHandle, applied to the handle stored at the
	/// start of AddHostEntities.
	/// </summary>
	internal unsafe static void FreeAddHostEntitiesHandle(AddHostEntities* self)
	{
		IntPtr intPtr = new IntPtr(*(long*)self);
		((GCHandle)intPtr).Free();
		*(long*)self = 0L;
	}

	/// <summary>
	/// Returns the wide-string pointer kept in the first field as is; nothing is copied and the
	/// ATL.bz still owns the memory.
	/// </summary>
	internal unsafe static char* GetBzPointer(ATL.bz* self)
	{
		return (char*)(*(long*)self);
	}

	[DebuggerStepThrough]
	internal unsafe static void FreeCsHandle(cs* self)
	{
		// Frees the GCHandle stored in the first field and zeroes the field, so a later read sees
		// 0 rather than a freed handle.
		IntPtr intPtr = new IntPtr(*(long*)self);
		((GCHandle)intPtr).Free();
		*(long*)self = 0L;
	}

	internal unsafe static MonitorOptions GetMonitorOptions(cs* self)
	{
		// The first field is turned back into a GCHandle without freeing it, so the handle stays
		// allocated after this read.
		IntPtr intPtr = new IntPtr(*(long*)self);
		// A null target yields null; a target of any type other than MonitorOptions makes the cast
		// throw InvalidCastException.
		return (MonitorOptions)((GCHandle)intPtr).Target;
	}

	internal unsafe static void DeleteStdCvBuffer(std.cv* self)
	{
		// Frees the block whose address sits in the first field; the field is not cleared, so it
		// still holds the old address afterwards.
		delete((void*)(*(long*)self));
	}

	internal unsafe static void DeleteStdCxBuffer(std.cx* self)
	{
		delete((void*)(*(long*)self));
	}

	internal unsafe static void DeleteStdCzBuffer(std.cz* self)
	{
		delete((void*)(*(long*)self));
	}

	internal unsafe static void DeleteStdDdBuffer(std.dd* self)
	{
		delete((void*)(*(long*)self));
	}

	internal unsafe static void DeleteStdDfBuffer(std.df* self)
	{
		delete((void*)(*(long*)self));
	}

	internal unsafe static void DeleteStdDhBuffer(std.dh* self)
	{
		delete((void*)(*(long*)self));
	}

	internal unsafe static std.di._Node** GetStdDiNodeHandle(std.di._Node* _Pnode)
	{
		// Reinterprets the node pointer as a pointer to the node's first pointer-sized field; no
		// memory is read.
		return (std.di._Node**)_Pnode;
	}

	internal unsafe static void DeallocateStdEaNode(std.ea* self, std.di._Node* _Ptr, ulong count)
	{
		// Releases the node block with the one-argument delete; destroying any value held in the
		// node is a separate step.
		delete((void*)_Ptr);
	}

	internal unsafe static std.ad.const_iterator* AdvanceConstIteratorAd(std.ad.const_iterator* self)
	{
		// arh works on the iterator in place, and the same pointer is returned so the call can be
		// used inside a larger expression.
		arh(self);
		return self;
	}

	internal unsafe static void DeallocateStdCwNode(std.cw* self, ATL.CComVariant* _Ptr, ulong count)
	{
		delete((void*)_Ptr);
	}

	internal unsafe static std.dk._Node** GetStdDkNodeHandle(std.dk._Node* _Pnode)
	{
		return (std.dk._Node**)_Pnode;
	}

	internal unsafe static void DeallocateStdEdNode(std.ed* self, std.dk._Node* _Ptr, ulong count)
	{
		delete((void*)_Ptr);
	}

	internal unsafe static void DeallocateStdDcNode(std.dc* self, ResourceDescriptor* _Ptr, ulong count)
	{
		delete((void*)_Ptr);
	}

	internal unsafe static void DeallocateStdDeNode(std.de* self, MonitoredGuest** _Ptr, ulong count)
	{
		delete((void*)_Ptr);
	}

	internal unsafe static void DeallocateStdDgNode(std.dg* self, MonitoredHost** _Ptr, ulong count)
	{
		delete((void*)_Ptr);
	}

	internal unsafe static void SwapChars(sbyte* _Left, sbyte* _Right)
	{
		// Equal pointers skip the exchange, so swapping a byte with itself leaves it untouched.
		if (_Left != _Right)
		{
			sbyte b = *_Left;
			*_Left = *_Right;
			*_Right = b;
		}
	}

	/// <summary>
	/// If _Ptr is null nothing happens; otherwise _Ptr and _Val go to arc, and the flag records
	/// whether arc returned normally.
	/// </summary>
	internal unsafe static void ReplaceResourceDescriptor(std.dc* self, ResourceDescriptor* _Ptr, ResourceDescriptor* _Val)
	{
		ResourceDescriptor* ptr;
		void* ptr2 = (void*)_Ptr;
		ptr = _Ptr;
		bool flag = false;
		try
		{
			if (_Ptr == null)
			{
				flag = true;
			}
			else
			{
				arc(_Ptr, _Val);
				flag = true;
			}
		}
		finally
		{
			// Runs only when arc threw; the two-argument delete it calls has an empty body, so the
			// exception then propagates with the slot left as it was.
			if (!flag)
			{
				delete(ptr, ptr2);
			}
		}
	}

	/// <summary>
	/// Each call builds a new empty List and wraps it, so callers never share an instance; any
	/// attempt to add through the wrapper throws NotSupportedException.
	/// </summary>
	internal static ReadOnlyCollection<T> GetEmptyCollection<T>()
	{
		List<T> list = new List<T>();
		return list.AsReadOnly();
	}

	/// <summary>
	/// Two-argument form called from the failure paths of the construct and replace helpers; its
	/// empty body means those paths release nothing.
	/// </summary>
	internal unsafe static void delete(void* self, void* place)
	{
	}

	internal unsafe static int AreGuidsEqual(_GUID* guidOne, _GUID* guidOther)
	{
		// Passes through IsEqualGUID's int result, so a nonzero value means the two GUIDs match.
		return IsEqualGUID(guidOne, guidOther);
	}

	internal unsafe static void DeleteAutoCriticalSection(ATL.CComAutoCriticalSection* self)
	{
		// The CComAutoCriticalSection is reinterpreted as the raw critical-section struct at its
		// start, so it must not be used again after this call.
		DeleteCriticalSection((_RTL_CRITICAL_SECTION*)self);
	}

	internal unsafe static int InitCriticalSectionSafe(ATL.CComCriticalSection* self)
	{
		// Starts from a failure HRESULT so that only a normal return from
		// InitializeCriticalSection can change the result to 0.
		int num = -2147467259;
		try
		{
			InitializeCriticalSection((_RTL_CRITICAL_SECTION*)self);
			num = 0;
			return num;
		}
		catch when (-1073741801 == Marshal.GetExceptionCode())
		{
			num = -2147024882;
			return num;
		}
	}

	internal unsafe static int ClearCComVariant(ATL.CComVariant* self)
	{
		// Returns VariantClear's HRESULT; ClearCComVariantVoid below makes the same call but
		// discards that result.
		return VariantClear((tagVARIANT*)self);
	}

	internal unsafe static void ClearCComVariantVoid(ATL.CComVariant* self)
	{
		VariantClear((tagVARIANT*)self);
	}

	internal static void ThrowInvalidArgument()
	{
		// Passes one fixed HRESULT to atz; the helper takes no input of its own.
		atz(-2147024882);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool CompareStringLess(std.bf* self, ATL.aj* _Left, ATL.aj* _Right)
	{
		// Both ATL.aj values keep their string pointer in the first field; only the right-hand one
		// is checked for null before the two are compared.
		char* ptr = (char*)(*(long*)_Right);
		if (ptr == null)
		{
			atz(-2147467259);
		}
		// True when avc orders the left string before the right one, which gives a strict
		// less-than for use as an ordering predicate.
		return avc((char*)(*(long*)_Left), ptr) < 0;
	}

	internal unsafe static std.dl._Node** GetStdDlNodeHandle(std.dl._Node* _Pnode)
	{
		return (std.dl._Node**)_Pnode;
	}

	internal unsafe static ATL.aj* GetAjHandle(std.cl* _Val)
	{
		return (ATL.aj*)_Val;
	}

	internal unsafe static void DeallocateStdEeNode(std.ee* self, std.dl._Node* _Ptr, ulong count)
	{
		delete((void*)_Ptr);
	}

	internal unsafe static std.bc.const_iterator* AdvanceConstIteratorBc(std.bc.const_iterator* self)
	{
		auy(self);
		return self;
	}

	internal unsafe static void CopyWideChars(char* _S1, ulong _N1, char* _S2, ulong _N)
	{
		// Counts are in characters and are doubled into bytes; for example _N1 = 10 and _N = 4
		// become a 20-byte destination and an 8-byte copy.
		int num = memcpy_s(_S1, _N1 * 2, _S2, _N * 2);
		switch (num)
		{
		// Results 0 and 80 both count as done, and no atz call is made for either.
		case 0:
		case 80:
			return;
		// Result 12 breaks straight to the final atz call below the switch.
		case 12:
			break;
		// Results 22 and 34 first pass one HRESULT to atz and then fall through to the final call.
		case 22:
		case 34:
			atz(-2147024809);
			break;
		// Any other result passes two HRESULTs to atz in turn before the final call, so a caller
		// sees whichever of these calls stops execution first.
		default:
			atz(-2147467259);
			atz(-2147024809);
			break;
		}
		// Reached for every result other than 0 and 80.
		atz(-2147024882);
	}

	internal unsafe static void DeleteStdCyBuffer(std.cy* self)
	{
		delete((void*)(*(long*)self));
	}

	internal unsafe static _GUID* GetGuidFromCd(std.cd* _Val)
	{
		return (_GUID*)_Val;
	}

	internal unsafe static std.ad.const_iterator* AdvanceConstIteratorAdAlt(std.ad.const_iterator* self)
	{
		axm(self);
		return self;
	}

	internal unsafe static std.dj._Node** GetStdDjNodeHandle(std.dj._Node* _Pnode)
	{
		return (std.dj._Node**)_Pnode;
	}

	internal unsafe static ATL.aj* GetAjHandleFromCh(std.ch* _Val)
	{
		return (ATL.aj*)_Val;
	}

	internal unsafe static void DeallocateStdEcNode(std.ec* self, std.dj._Node* _Ptr, ulong count)
	{
		delete((void*)_Ptr);
	}

	internal unsafe static void DestroyStdEcNode(std.ec* self, std.dj._Node* _Ptr)
	{
		// Hands the node to ayf; the node's memory is freed separately by DeallocateStdEcNode.
		ayf(_Ptr);
	}

	internal unsafe static std.ae.const_iterator* AdvanceConstIteratorAe(std.ae.const_iterator* self)
	{
		axs(self);
		return self;
	}

	internal unsafe static std.dj* ConstructStdDj(std.dj* self, std.bf* _Parg, std.du* _Al)
	{
		// Allocates an eight-byte proxy block whose only field will point back at self.
		void* ptr = @new(8ul);
		std._Aux_cont* ptr2 = (std._Aux_cont*)ptr;
		std._Aux_cont* ptr3;
		bool flag = false;
		try
		{
			// If allocation returned null, the container is left holding a null proxy pointer
			// instead of a failure being raised here.
			if (ptr != null)
			{
				*(long*)ptr = (long)self;
				ptr3 = (std._Aux_cont*)ptr;
			}
			else
			{
				ptr3 = null;
			}
			flag = true;
		}
		finally
		{
			// Reached only if an exception escapes before the flag is set; the placement delete
			// called here does nothing.
			if (!flag)
			{
				delete(ptr2, ptr);
			}
		}
		*(long*)self = (long)ptr3;
		return self;
	}

	internal unsafe static ValueType GetUInt16ValueType(gi* self)
	{
		// GetValueType maps ushort to UInt16.
		return GetValueType(typeof(ushort));
	}

	internal unsafe static ValueType GetSingleValueType(gj* self)
	{
		return GetValueType(typeof(float));
	}

	internal unsafe static ValueType GetUInt64ValueType(gk* self)
	{
		return GetValueType(typeof(ulong));
	}

	internal unsafe static ValueType GetInt16ValueType(gl* self)
	{
		// GetValueType puts short in the Int32 branch, so this returns Int32 rather than a 16-bit
		// kind.
		return GetValueType(typeof(short));
	}

	internal unsafe static ValueType GetStringValueType(gm* self)
	{
		// GetValueType maps string to String.
		return GetValueType(typeof(string));
	}

	[DebuggerStepThrough]
	internal unsafe static void FreeGcHandleGr(gr* self)
	{
		// Same free-then-zero pattern on the GCHandle held in the first eight bytes.
		IntPtr intPtr = new IntPtr(*(long*)self);
		((GCHandle)intPtr).Free();
		*(long*)self = 0L;
	}

	[DebuggerStepThrough]
	internal unsafe static void FreeGcHandleGs(gs* self)
	{
		IntPtr intPtr = new IntPtr(*(long*)self);
		((GCHandle)intPtr).Free();
		*(long*)self = 0L;
	}

	[DebuggerStepThrough]
	internal unsafe static void FreeGcHandleGt(gt* self)
	{
		IntPtr intPtr = new IntPtr(*(long*)self);
		((GCHandle)intPtr).Free();
		*(long*)self = 0L;
	}

	[DebuggerStepThrough]
	internal unsafe static gt* SetHandleString(gt* handle, string value)
	{
		// The handle must already have been created with AllocateGcHandle; only its target changes
		// here, and the handle itself stays the same.
		IntPtr intPtr = new IntPtr(*(long*)handle);
		GCHandle gcHandle = (GCHandle)intPtr;
		gcHandle.Target = value;
		// Returning the same pointer lets the call be used as an expression, as
		// ReportDefaultAppDomainFailure does.
		return handle;
	}

	internal unsafe static string GetHandleString(gt* self)
	{
		IntPtr intPtr = new IntPtr(*(long*)self);
		// A null target gives null; a non-string target makes the cast throw InvalidCastException.
		return (string)((GCHandle)intPtr).Target;
	}

	internal static ulong ConvertToUInt64<T>(T from)
	{
		// The conversion itself is done by ConvertValueToType with ulong as the target type;
		// ConvertToInt32 and ConvertToFloat below do the same for int and float.
		return ConvertValueToType<ulong>(from);
	}

	internal static int ConvertToInt32<T>(T from)
	{
		return ConvertValueToType<int>(from);
	}

	internal static float ConvertToFloat<T>(T from)
	{
		return ConvertValueToType<float>(from);
	}

	internal static ValueType GetValueType(Type valueType)
	{
		// A null Type gives Unknown, and it is the only input that does.
		if (valueType == null)
		{
			return ValueType.Unknown;
		}
		// An enum is replaced by its underlying integral type, so an enum backed by uint reports
		// UInt32.
		if (valueType.IsEnum)
		{
			valueType = Enum.GetUnderlyingType(valueType);
		}
		if (valueType == typeof(string))
		{
			return ValueType.String;
		}
		if (valueType == typeof(byte))
		{
			return ValueType.Byte;
		}
		// short shares the Int32 result; sbyte, char and decimal match no branch and end as
		// Object.
		if (valueType == typeof(int) || valueType == typeof(short))
		{
			return ValueType.Int32;
		}
		if (valueType == typeof(long))
		{
			return ValueType.Int64;
		}
		if (valueType == typeof(ushort))
		{
			return ValueType.UInt16;
		}
		if (valueType == typeof(uint))
		{
			return ValueType.UInt32;
		}
		if (valueType == typeof(ulong))
		{
			return ValueType.UInt64;
		}
		if (valueType == typeof(DateTime))
		{
			return ValueType.DateTime;
		}
		if (valueType == typeof(float))
		{
			return ValueType.Single;
		}
		if (valueType == typeof(double))
		{
			return ValueType.Double;
		}
		if (valueType == typeof(Guid))
		{
			return ValueType.Guid;
		}
		// The last check separates bool, which gives Boolean, from every unmatched type, which
		// gives Object.
		ValueType valueType2 = ((!(valueType == typeof(bool))) ? ValueType.Object : ValueType.Boolean);
		return valueType2;
	}

	internal unsafe static std.ay.const_iterator* AdvanceConstIteratorAy(std.ay.const_iterator* self)
	{
		// bar moves the iterator in place, and the same pointer is returned so the call can be
		// used in an expression.
		bar(self);
		return self;
	}

	internal unsafe static std.dm._Node** GetStdDmNodeHandle(std.dm._Node* _Pnode)
	{
		return (std.dm._Node**)_Pnode;
	}

	internal unsafe static ATL.aj* GetAjHandleFromCm(std.cm* _Val)
	{
		return (ATL.aj*)_Val;
	}

	internal unsafe static void DeallocateStdEgNode(std.eg* self, std.dm._Node* _Ptr, ulong count)
	{
		delete((void*)_Ptr);
	}

	internal unsafe static int TrackingEventSinkIndicate(TrackingAsyncEventSink* self, int lFlags, int hResult, char* strParam, IWbemClassObject* pObjParam)
	{
		return 0;
	}

	internal unsafe static IWbemClassObject** GetWbemObjectHandles(ATL.cb* self)
	{
		// Returns the address of the stored interface pointer itself, the wrapper's first field;
		// GetWbemObject further down returns the value held there instead.
		return (IWbemClassObject**)self;
	}

	internal unsafe static ATL.cc* GetCcHandle(ATL.cb* self)
	{
		// Reads the first field as an ATL.cc pointer without adding a reference.
		return (ATL.cc*)(*(long*)self);
	}

	internal unsafe static ValueType GetWGuestSingleType(gw* self)
	{
		// Both guest property kinds here report Single through the float mapping in GetValueType.
		return GetValueType(typeof(float));
	}

	internal unsafe static ValueType GetWGuestSingleTypeAlt(gx* self)
	{
		return GetValueType(typeof(float));
	}

	[DebuggerStepThrough]
	internal unsafe static void FreeGcHandleHc(hc* self)
	{
		// Same free-then-zero sequence on the GCHandle at the start of hc.
		IntPtr intPtr = new IntPtr(*(long*)self);
		((GCHandle)intPtr).Free();
		*(long*)self = 0L;
	}

	internal unsafe static std.ha.const_iterator* AdvanceConstIteratorHa(std.ha.const_iterator* self)
	{
		// beq moves the iterator in place, and the same pointer is returned so the call can be
		// used in an expression.
		beq(self);
		return self;
	}

	internal unsafe static void DeleteStdHeBuffer(std.he* self)
	{
		delete((void*)(*(long*)self));
	}

	internal unsafe static void DeallocateStdEhNode(std.eh* self, std.NativeRecord48B* _Ptr, ulong count)
	{
		delete((void*)_Ptr);
	}

	internal unsafe static std.hf._Node** GetStdHfNodeHandle(std.hf._Node* _Pnode)
	{
		return (std.hf._Node**)_Pnode;
	}

	internal unsafe static ATL.aj* GetAjHandleFromHd(std.hd* _Val)
	{
		return (ATL.aj*)_Val;
	}

	internal unsafe static void DeallocateStdHjNode(std.hj* self, std.hf._Node* _Ptr, ulong count)
	{
		delete((void*)_Ptr);
	}

	internal unsafe static void DestroyStdHjNode(std.hj* self, std.hf._Node* _Ptr)
	{
		// Hands the node to bfu; the node's memory is freed separately by DeallocateStdHjNode.
		bfu(_Ptr);
	}

	internal unsafe static std.hf* ConstructStdHf(std.hf* self, std.bf* _Parg, std.hg* _Al)
	{
		// Same proxy construction as ConstructStdDj: an eight-byte block pointing back at self,
		// and null stored in self if allocation returns null.
		void* ptr = @new(8ul);
		std._Aux_cont* ptr2 = (std._Aux_cont*)ptr;
		std._Aux_cont* ptr3;
		bool flag = false;
		try
		{
			if (ptr != null)
			{
				*(long*)ptr = (long)self;
				ptr3 = (std._Aux_cont*)ptr;
			}
			else
			{
				ptr3 = null;
			}
			flag = true;
		}
		finally
		{
			if (!flag)
			{
				delete(ptr2, ptr);
			}
		}
		*(long*)self = (long)ptr3;
		return self;
	}

	/// <summary>
	/// If _Ptr is null nothing happens; otherwise ari gets the slot and the source value, and the
	/// finally block runs only when ari throws.
	/// </summary>
	internal unsafe static void ReplaceCgResourceDescriptor(std.eh* self, std.NativeRecord48B* _Ptr, std.NativeRecord48B* _Val)
	{
		std.NativeRecord48B* ptr;
		void* ptr2 = (void*)_Ptr;
		ptr = _Ptr;
		bool flag = false;
		try
		{
			if (_Ptr == null)
			{
				flag = true;
			}
			else
			{
				ari(_Ptr, _Val);
				flag = true;
			}
		}
		finally
		{
			if (!flag)
			{
				delete(ptr, ptr2);
			}
		}
	}

	internal unsafe static void CopyMemoryChecked(void* _S1, ulong _S1max, void* _S2, ulong _N)
	{
		// Both sizes are already byte counts; the result codes are handled exactly as in
		// CopyWideChars.
		int num = memcpy_s(_S1, _S1max, _S2, _N);
		switch (num)
		{
		case 0:
		case 80:
			return;
		case 12:
			break;
		case 22:
		case 34:
			atz(-2147024809);
			break;
		default:
			atz(-2147467259);
			atz(-2147024809);
			break;
		}
		atz(-2147024882);
	}

	internal unsafe static char* GetCComBstrHandle(ATL.CComBSTR* self)
	{
		return (char*)(*(long*)self);
	}

	internal unsafe static void FreeCComBstr(ATL.CComBSTR* self)
	{
		// Frees the BSTR held in the first field but leaves the pointer in place, so the field
		// still holds the freed address.
		SysFreeString((char*)(*(long*)self));
	}

	internal unsafe static ATL.CComVariant* InitCComVariant(ATL.CComVariant* self)
	{
		// VariantInit sets up an empty variant in place; the same pointer is returned so
		// construction can be chained.
		VariantInit((tagVARIANT*)self);
		return self;
	}

	internal unsafe static ATL.bk* ClearBkHandle(ATL.bk* self)
	{
		*(long*)self = 0L;
		return self;
	}

	internal unsafe static HyperVManager.GuestState MapGuestState(HyperVManager* self, HyperVManager.GuestStateV3 state)
	{
		// Any input that matches no case, including values outside the listed V3 states, comes out
		// as Unknown.
		HyperVManager.GuestState guestState = HyperVManager.GuestState.Unknown;
		switch (state)
		{
		// Each V3 state and its Critical variant map to the same GuestState, so the critical flag
		// is lost here; for example PausingCritical becomes PausedPending.
		case HyperVManager.GuestStateV3.Running:
		case HyperVManager.GuestStateV3.RunningCritical:
			guestState = HyperVManager.GuestState.Running;
			break;
		case HyperVManager.GuestStateV3.Off:
		case HyperVManager.GuestStateV3.OffCritical:
			guestState = HyperVManager.GuestState.Stopped;
			break;
		case HyperVManager.GuestStateV3.Stopping:
		case HyperVManager.GuestStateV3.StoppingCritical:
			guestState = HyperVManager.GuestState.StoppedPending;
			break;
		case HyperVManager.GuestStateV3.Saved:
		case HyperVManager.GuestStateV3.SavedCritical:
			guestState = HyperVManager.GuestState.Saved;
			break;
		case HyperVManager.GuestStateV3.Paused:
		case HyperVManager.GuestStateV3.PausedCritical:
			guestState = HyperVManager.GuestState.Paused;
			break;
		case HyperVManager.GuestStateV3.Starting:
		case HyperVManager.GuestStateV3.StartingCritical:
			guestState = HyperVManager.GuestState.StartedPending;
			break;
		case HyperVManager.GuestStateV3.Saving:
		case HyperVManager.GuestStateV3.SavingCritical:
			guestState = HyperVManager.GuestState.SavedPending;
			break;
		case HyperVManager.GuestStateV3.Pausing:
		case HyperVManager.GuestStateV3.PausingCritical:
			guestState = HyperVManager.GuestState.PausedPending;
			break;
		case HyperVManager.GuestStateV3.Resuming:
		case HyperVManager.GuestStateV3.ResumingCritical:
			guestState = HyperVManager.GuestState.ResumedPending;
			break;
		}
		return guestState;
	}

	internal unsafe static void ReleaseSafeArray(ATL.ca* self)
	{
		tagSAFEARRAY* array = (tagSAFEARRAY*)(*(long*)self);
		// The array is destroyed only after SafeArrayUnlock succeeds, and the field is zeroed only
		// when both calls return a non-negative HRESULT; a failed unlock leaves the pointer in
		// place and the array undestroyed.
		if (array != null && SafeArrayUnlock(array) >= 0 && SafeArrayDestroy((tagSAFEARRAY*)(*(long*)self)) >= 0)
		{
			*(long*)self = 0L;
		}
	}

	internal unsafe static ATL.ic* GetIcHandle(ATL.ii* self)
	{
		// A plain reinterpretation of the ATL.ii pointer; no field is read.
		return (ATL.ic*)self;
	}

	internal unsafe static ATL.cf* GetCfHandle(ATL.ce* self)
	{
		// Reads the first field as an ATL.cf pointer.
		return (ATL.cf*)(*(long*)self);
	}

	internal unsafe static ATL.ib* ClearIbHandle(ATL.ib* self)
	{
		*(long*)self = 0L;
		return self;
	}

	internal unsafe static ATL.ik* GetIkHandle(ATL.ij* self)
	{
		// Reads the first field as an ATL.ik pointer.
		return (ATL.ik*)(*(long*)self);
	}

	internal unsafe static void DeleteStdCuBuffer(std.cu* self)
	{
		delete((void*)(*(long*)self));
	}

	internal unsafe static void DeleteStdImBuffer(std.im* self)
	{
		delete((void*)(*(long*)self));
	}

	internal unsafe static void DeleteStdIpBuffer(std.ip* self)
	{
		delete((void*)(*(long*)self));
	}

	internal unsafe static void DeleteStdIqBuffer(std.iq* self)
	{
		delete((void*)(*(long*)self));
	}

	internal unsafe static void DeleteStdIrBuffer(std.ir* self)
	{
		delete((void*)(*(long*)self));
	}

	internal unsafe static void DeallocateControllerNode(std.ei* self, HyperVManager.Controller* _Ptr, ulong count)
	{
		delete((void*)_Ptr);
	}

	internal unsafe static void DeallocateDescriptorNode(std.iu* self, MonitoredObjectDescriptor* _Ptr, ulong count)
	{
		delete((void*)_Ptr);
	}

	/// <summary>
	/// Same guarded replace pattern as ReplaceResourceDescriptor, passing the Controller slot and
	/// its source to ard.
	/// </summary>
	internal unsafe static void ReplaceControllerResource(std.ei* self, HyperVManager.Controller* _Ptr, HyperVManager.Controller* _Val)
	{
		HyperVManager.Controller* ptr;
		void* ptr2 = (void*)_Ptr;
		ptr = _Ptr;
		bool flag = false;
		try
		{
			if (_Ptr == null)
			{
				flag = true;
			}
			else
			{
				ard(_Ptr, _Val);
				flag = true;
			}
		}
		finally
		{
			if (!flag)
			{
				delete(ptr, ptr2);
			}
		}
	}

	/// <summary>
	/// Same guarded replace pattern, passing the descriptor slot and its source to bhb.
	/// </summary>
	internal unsafe static void ReplaceDescriptorResource(std.iu* self, MonitoredObjectDescriptor* _Ptr, MonitoredObjectDescriptor* _Val)
	{
		MonitoredObjectDescriptor* ptr;
		void* ptr2 = (void*)_Ptr;
		ptr = _Ptr;
		bool flag = false;
		try
		{
			if (_Ptr == null)
			{
				flag = true;
			}
			else
			{
				bhb(_Ptr, _Val);
				flag = true;
			}
		}
		finally
		{
			if (!flag)
			{
				delete(ptr, ptr2);
			}
		}
	}

	internal unsafe static void MoveMemoryChecked(void* _S1, ulong _S1max, void* _S2, ulong _N)
	{
		// memmove_s allows the source and destination ranges to overlap, unlike memcpy_s; the
		// result codes are handled as in CopyWideChars.
		int num = memmove_s(_S1, _S1max, _S2, _N);
		switch (num)
		{
		case 0:
		case 80:
			return;
		case 12:
			break;
		case 22:
		case 34:
			atz(-2147024809);
			break;
		default:
			atz(-2147467259);
			atz(-2147024809);
			break;
		}
		atz(-2147024882);
	}

	internal unsafe static char* FindSubstring(char* pszBlock, char* pszMatch)
	{
		// Returns the first occurrence of pszMatch within pszBlock, or null when there is none.
		return wcsstr(pszBlock, pszMatch);
	}

	internal unsafe static void DeallocateStdIoNode(std.io* self, ATL.ii* _Ptr, ulong count)
	{
		delete((void*)_Ptr);
	}

	internal unsafe static IWbemClassObject* GetWbemObject(ATL.cb* self)
	{
		// Reads the interface pointer stored in the wrapper without adding a reference.
		return (IWbemClassObject*)(*(long*)self);
	}

	internal unsafe static void DeallocateStdIlNode(std.il* self, int* _Ptr, ulong count)
	{
		delete((void*)_Ptr);
	}

	internal unsafe static void DeallocateStdCtNode(std.ct* self, ATL.aj* _Ptr, ulong count)
	{
		delete((void*)_Ptr);
	}

	[DebuggerStepThrough]
	internal unsafe static void FreeGcHandleJd(jd* self)
	{
		// Same free-then-zero sequence on the GCHandle at the start of jd.
		IntPtr intPtr = new IntPtr(*(long*)self);
		((GCHandle)intPtr).Free();
		*(long*)self = 0L;
	}

	internal unsafe static uint GetReferenceCount(void* pv)
	{
		// The untyped pointer is read as ATL.cq and its count comes from bpp.
		return bpp((ATL.cq*)pv);
	}

	internal unsafe static void NoOpPointerUInt(void* self, uint* param1)
	{
	}

	internal unsafe static void NoOpPointerPointer(void* self, void** param1)
	{
	}

	internal unsafe static void CloseCHandle(ATL.CHandle* self)
	{
		// The handle is taken from the first eight bytes of the CHandle.
		void* handle = (void*)(*(long*)self);
		// Close and zero happen only for a non-null handle, so a second call finds zero and does
		// nothing; CloseHandle's own result is ignored.
		if (handle != null)
		{
			CloseHandle(handle);
			*(long*)self = 0L;
		}
	}

	internal static int GetLastErrorHResult()
	{
		uint lastError = GetLastError();
		uint num;
		// Only values from 1 to 0x7FFFFFFF are wrapped: the low 16 bits are kept and 0x80070000 is
		// ORed in, so error 5 becomes 0x80070005, read as int -2147024891.
		if ((int)lastError > 0)
		{
			num = (lastError & 65535) | 2147942400u;
		}
		else
		{
			// Zero stays zero, meaning success, and a value with its top bit already set is passed
			// through unchanged.
			num = lastError;
		}
		return (int)num;
	}

	internal static int ConvertErrorToHResult(uint nError)
	{
		uint num;
		// Same wrapping as GetLastErrorHResult applied to the value passed in; for example 2
		// becomes 0x80070002, and 0 stays 0.
		if ((int)nError > 0)
		{
			num = (nError & 65535) | 2147942400u;
		}
		else
		{
			num = nError;
		}
		return (int)num;
	}

	internal static T GetSingleCollectedValue<T>(MonitorResults result)
	{
		// Only a result holding exactly one instance gives a value; zero instances or two or more
		// give default(T), for example 0 for float.
		if (result != null && result.CollectedData != null && result.CollectedData.Length == 1)
		{
			return ConvertValueToType<T>(result.CollectedData[0].SingleValue);
		}
		return default(T);
	}

	internal unsafe static T GetGuestIndicatorValue<T>(MonitoredGuest* pGuest, Guid id)
	{
		// A null guest gives default(T) without a query being made.
		if (pGuest == null)
		{
			return default(T);
		}
		return GetSingleCollectedValue<T>(boy((MonitoredObject*)pGuest, id, 1));
	}

	internal unsafe static State GetMemoryState(MonitoredGuest* guest)
	{
		State state = State.Unknown;
		// A reading of exactly 0, including the default returned when there is no single result,
		// leaves the state as Unknown.
		float num = GetGuestIndicatorValue<float>(guest, MonitoredIndicators.VirtualMachineMemoryAvailableProperty);
		if (num != 0f)
		{
			// A negative available-memory reading counts as Critical on its own, without the
			// buffer being checked.
			if (num < 0f)
			{
				state = State.Critical;
			}
			else
			{
				// For a positive reading, a buffer value below 80 gives Warning; for example a
				// buffer of 75 gives Warning and 80 gives Normal.
				num = GetGuestIndicatorValue<float>(guest, MonitoredIndicators.VirtualMachineAvailableMemoryBuffer);
				if (num < 80f)
				{
					state = State.Warning;
				}
				else
				{
					state = State.Normal;
				}
			}
		}
		return state;
	}

	internal unsafe static State GetNetworkState(MonitoredGuest* guest)
	{
		// Unlike GetMemoryState, the guest pointer is cast and passed on without a null check
		// here.
		MonitorResults monitorResults = boy((MonitoredObject*)guest, MonitoredIndicators.VirtualNetworkAdapterBytesPSec, 1);
		if (monitorResults != null && monitorResults.CollectedData != null && monitorResults.CollectedData.Length != 0)
		{
			float num = 0f;
			MonitorResultInstance[] collectedData = monitorResults.CollectedData;
			foreach (MonitorResultInstance monitorResultInstance in collectedData)
			{
				// Only instances whose boxed value is exactly a float are counted, and all others
				// are skipped.
				if (monitorResultInstance.SingleValue != null && ((object)monitorResultInstance.SingleValue).GetType() == typeof(float))
				{
					// Bytes per second times 8, divided by 2^20 (the factor 9.5367431640625E-07),
					// summed over adapters; for example 80,000,000 B/s becomes about 610.4 and
					// gives Critical, while 50,000,000 B/s becomes about 381.5 and gives Normal.
					num = (float)((double)(float)monitorResultInstance.SingleValue * 8.0 * 9.5367431640625E-07 + (double)num);
				}
			}
			// Thresholds are strict: more than 600 gives Critical, more than 400 gives Warning,
			// and anything else, including exactly 400, gives Normal.
			if (num > 600f)
			{
				return State.Critical;
			}
			if (num > 400f)
			{
				return State.Warning;
			}
			return State.Normal;
		}
		// A null result or an empty result array gives Unknown.
		return State.Unknown;
	}

	internal unsafe static State GetStorageState(MonitoredGuest* guest)
	{
		MonitorResults monitorResults = boy((MonitoredObject*)guest, MonitoredIndicators.VirtualStorageDeviceReadBytesPSec, 1);
		MonitorResults monitorResults2 = boy((MonitoredObject*)guest, MonitoredIndicators.VirtualStorageDeviceWriteBytesPSec, 1);
		// Unknown comes back only when both queries return null; if just one is null,
		// SumSingleValues counts it as 0.
		if (monitorResults == null && monitorResults2 == null)
		{
			return State.Unknown;
		}
		double num = SumSingleValues(monitorResults2);
		// Read and write totals in bytes per second are added and scaled by 2^-20; for example
		// 20,971,520 combined gives 20, which is a Warning.
		float num2 = (float)((SumSingleValues(monitorResults) + num) * 9.5367431640625E-07);
		// More than 25 gives Critical, more than 10 gives Warning, and anything else gives Normal.
		if (num2 > 25f)
		{
			return State.Critical;
		}
		if (num2 > 10f)
		{
			return State.Warning;
		}
		return State.Normal;
	}

	internal static float SumSingleValues(MonitorResults result)
	{
		// Returns 0 for a null result, a missing data array or an empty one.
		if (result != null && result.CollectedData != null && result.CollectedData.Length != 0)
		{
			float num = 0f;
			for (int i = 0; i < result.CollectedData.Length; i++)
			{
				// Only boxed floats are added; a null or differently typed value is skipped
				// without an error.
				if (result.CollectedData[i].SingleValue != null && ((object)result.CollectedData[i].SingleValue).GetType() == typeof(float))
				{
					num = (float)((double)(float)result.CollectedData[i].SingleValue + (double)num);
				}
			}
			return num;
		}
		return 0f;
	}

	internal unsafe static std.di* ConstructStdDi(std.di* self, ltguid* _Parg, std.dr* _Al)
	{
		// Same proxy construction as ConstructStdDj, here for the GUID-keyed container.
		void* ptr = @new(8ul);
		std._Aux_cont* ptr2 = (std._Aux_cont*)ptr;
		std._Aux_cont* ptr3;
		bool flag = false;
		try
		{
			if (ptr != null)
			{
				*(long*)ptr = (long)self;
				ptr3 = (std._Aux_cont*)ptr;
			}
			else
			{
				ptr3 = null;
			}
			flag = true;
		}
		finally
		{
			if (!flag)
			{
				delete(ptr2, ptr);
			}
		}
		*(long*)self = (long)ptr3;
		return self;
	}

	internal unsafe static uint GetRefCountOne(ATL.cq* self)
	{
		// Always 1 whatever the object; GetRefCountOneAlt below behaves the same.
		return 1u;
	}

	internal unsafe static uint GetRefCountOneAlt(ATL.cq* self)
	{
		return 1u;
	}

	internal unsafe static void DeleteStdDaBuffer(std.da* self)
	{
		delete((void*)(*(long*)self));
	}

	internal unsafe static void DeleteStdDbBuffer(std.db* self)
	{
		delete((void*)(*(long*)self));
	}

	internal unsafe static void DeleteStdJpBuffer(std.jp* self)
	{
		delete((void*)(*(long*)self));
	}

	internal unsafe static void DestroyStdEeNode(std.ee* self, std.dl._Node* _Ptr)
	{
		// Hands the node to btz; the node's memory is freed separately by DeallocateStdEeNode.
		btz(_Ptr);
	}

	internal unsafe static std.dl* ConstructStdDl(std.dl* self, std.bf* _Parg, std.dw* _Al)
	{
		// Same proxy construction: an eight-byte back-pointer block stored in self's first field,
		// or null if allocation returns null.
		void* ptr = @new(8ul);
		std._Aux_cont* ptr2 = (std._Aux_cont*)ptr;
		std._Aux_cont* ptr3;
		bool flag = false;
		try
		{
			if (ptr != null)
			{
				*(long*)ptr = (long)self;
				ptr3 = (std._Aux_cont*)ptr;
			}
			else
			{
				ptr3 = null;
			}
			flag = true;
		}
		finally
		{
			if (!flag)
			{
				delete(ptr2, ptr);
			}
		}
		*(long*)self = (long)ptr3;
		return self;
	}

	internal unsafe static std.dm* ConstructStdDm(std.dm* self, std.bf* _Parg, std.dx* _Al)
	{
		// Same proxy construction as ConstructStdDl.
		void* ptr = @new(8ul);
		std._Aux_cont* ptr2 = (std._Aux_cont*)ptr;
		std._Aux_cont* ptr3;
		bool flag = false;
		try
		{
			if (ptr != null)
			{
				*(long*)ptr = (long)self;
				ptr3 = (std._Aux_cont*)ptr;
			}
			else
			{
				ptr3 = null;
			}
			flag = true;
		}
		finally
		{
			if (!flag)
			{
				delete(ptr2, ptr);
			}
		}
		*(long*)self = (long)ptr3;
		return self;
	}

	internal unsafe static MonitorResults CollectPerformanceData(PerformanceCounterCollector* self, int count)
	{
		// GUID_NULL is copied into a local and passed to bvd along with the count.
		Guid gUID_NULL = GUID_NULL;
		return bvd(self, count, gUID_NULL);
	}

	internal unsafe static void DeleteStdJxBuffer(std.jx* self)
	{
		delete((void*)(*(long*)self));
	}

	internal unsafe static void DeleteStdJyBuffer(std.jy* self)
	{
		delete((void*)(*(long*)self));
	}

	internal unsafe static std.jz._Node** GetStdJzNodeHandle(std.jz._Node* _Pnode)
	{
		return (std.jz._Node**)_Pnode;
	}

	internal unsafe static void DeallocatePerfCounterNode(std.ek* self, PerfCounter** _Ptr, ulong count)
	{
		delete((void*)_Ptr);
	}

	internal unsafe static void DeallocateStdKjNode(std.kj* self, std.jz._Node* _Ptr, ulong count)
	{
		delete((void*)_Ptr);
	}

	internal unsafe static std.dk* ConstructStdDk(std.dk* self, ltguid* _Parg, std.dv* _Al)
	{
		// Same proxy construction as ConstructStdDi.
		void* ptr = @new(8ul);
		std._Aux_cont* ptr2 = (std._Aux_cont*)ptr;
		std._Aux_cont* ptr3;
		bool flag = false;
		try
		{
			if (ptr != null)
			{
				*(long*)ptr = (long)self;
				ptr3 = (std._Aux_cont*)ptr;
			}
			else
			{
				ptr3 = null;
			}
			flag = true;
		}
		finally
		{
			if (!flag)
			{
				delete(ptr2, ptr);
			}
		}
		*(long*)self = (long)ptr3;
		return self;
	}

	internal unsafe static std.jz* ConstructStdJz(std.jz* self, std.bf* _Parg, std.kc* _Al)
	{
		// Same proxy construction as ConstructStdDj.
		void* ptr = @new(8ul);
		std._Aux_cont* ptr2 = (std._Aux_cont*)ptr;
		std._Aux_cont* ptr3;
		bool flag = false;
		try
		{
			if (ptr != null)
			{
				*(long*)ptr = (long)self;
				ptr3 = (std._Aux_cont*)ptr;
			}
			else
			{
				ptr3 = null;
			}
			flag = true;
		}
		finally
		{
			if (!flag)
			{
				delete(ptr2, ptr);
			}
		}
		*(long*)self = (long)ptr3;
		return self;
	}

	internal unsafe static void DestroyStdKjNode(std.kj* self, std.jz._Node* _Ptr)
	{
		// Hands the node to bxe; the node's memory is freed separately by DeallocateStdKjNode.
		bxe(_Ptr);
	}

	internal unsafe static void RegisterExitCallback()
	{
		// Passes the address of bxi to _atexit_m as a managed function pointer.
		_atexit_m((delegate*<void>)(&bxi));
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool CanRunDllMain()
	{
		// An unset reason, shown by uint.MaxValue, always allows the call.
		if (__native_dllmain_reason == uint.MaxValue)
		{
			return true;
		}
		// Any recorded value in the second reason field also allows it.
		if (__native_vcclrit_reason != uint.MaxValue)
		{
			return true;
		}
		// Otherwise the call is allowed only when the recorded reason is neither 1 nor 0.
		return __native_dllmain_reason != 1u && __native_dllmain_reason != 0u;
	}

	internal unsafe static int KeepAliveCookie(void* cookie)
	{
		// The cookie is ignored; only a boxed int.MaxValue is kept alive, and 0 is always
		// returned.
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool ShouldRunShutdown()
	{
		// True either when bxl reports true and ald is clear, or when bxm reports true, alg is
		// clear and native startup is still uninitialized.
		int num = ((bxl() && !ald) || (bxm() && !alg && __native_startup_state == __enative_startup_state.uninitialized) ? 1 : 0);
		return (byte)num != 0;
	}

	/// <summary>
	/// These reset methods each write one starting value back to a fixed-address static, so a later
	/// startup or exit pass begins again from zero, false or Uninitialized.
	/// </summary>
	internal static void ResetInitCounter()
	{
		ExitRequestCount = 0;
	}

	internal static void ResetExitCounter()
	{
		ExitCallbackGuard = 0;
	}

	internal static void ResetInitialized()
	{
		IsInitialized = false;
	}

	internal static void ResetProgressState()
	{
		ProgressState = b.Progress.State.Uninitialized;
	}

	internal static void ResetProgressStateCurrent()
	{
		ProgressStateCurrent = b.Progress.State.Uninitialized;
	}

	internal static void ResetProgressStateLast()
	{
		ProgressStateLast = b.Progress.State.Uninitialized;
	}

	internal static void ResetProgressStateBackup()
	{
		ProgressStateBackup = b.Progress.State.Uninitialized;
	}

	internal unsafe static void ReportDefaultAppDomainFailure(b.LanguageSupport* self)
	{
		// The message is stored before bxo runs, so if bxo throws, InitializeLanguageSupport
		// reports this stage's text through GetHandleString.
		SetHandleString((gt*)self, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		bxo();
	}

	[DebuggerStepThrough]
	internal unsafe static void ReportUnloadRegistrationFailure(b.LanguageSupport* self)
	{
		// As with the default-appdomain stage, the message is recorded first so that a failure
		// while registering OnProcessExit is reported under this text.
		SetHandleString((gt*)self, "The C++ module failed to load during registration for the unload events.\n");
		RegisterUnloadHandler(new EventHandler(OnProcessExit));
	}

	internal static void RunAppExitCallback()
	{
		_app_exit_callback();
	}

	internal unsafe static int RunExitCallbacks(void* cookie)
	{
		// The exit callbacks run before the flags are cleared, so anything the callbacks check
		// still sees the old flag values.
		_exit_callback();
		ald = false;
		// Native CRT shutdown through _cexit, with the startup state reset to uninitialized,
		// happens only while alk is set, and alk is cleared afterwards so a second pass skips it.
		if (alk)
		{
			_cexit();
			__native_startup_state = __enative_startup_state.uninitialized;
			alk = false;
		}
		alg = false;
		return 0;
	}

	[PrePrepareMethod]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal static void OnProcessExit(object source, EventArgs arguments)
	{
		// Nothing happens while ExitRequestCount is zero; otherwise only the first caller to swap
		// ExitCallbackGuard from 0 to 1 gets in, so concurrent or repeated exit events run this
		// body once.
		if (ExitRequestCount != 0 && Interlocked.Exchange(ref ExitCallbackGuard, 1) == 0)
		{
			// The decrement undoes the increment made in InitializeLanguageSupport; byf runs only
			// on the call that brings alh to zero, after the app exit callback has finished.
			bool flag = Interlocked.Decrement(ref alh) == 0;
			_app_exit_callback();
			if (flag)
			{
				byf();
			}
		}
	}

	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal unsafe static void ReleaseOnFailure(b.LanguageSupport* self, Exception innerException)
	{
		try
		{
			// Undoes the alh increment of a failed load, then runs the app exit callback, calling
			// byf if the count reached zero.
			bool num = Interlocked.Decrement(ref alh) == 0;
			RunAppExitCallback();
			if (num)
			{
				byf();
			}
		}
		catch (Exception arguments)
		{
			ThrowNestedLoadFailure(innerException, arguments);
		}
		catch
		{
			ThrowNestedLoadFailure(innerException, null);
		}
	}

	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal unsafe static void InitializeLanguageSupport(b.LanguageSupport* self)
	{
		bool flag = false;
		// Marks the start of a constrained execution region so the runtime prepares the finally
		// blocks ahead of time.
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			// A generic message goes into the handle first; later stages may replace it, and the
			// catch blocks report whatever text is stored when the failure happens.
			SetHandleString((gt*)self, "The C++ module failed to load.\n");
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				// Doing the increment inside a finally block of an empty try means a thread abort
				// cannot land between the increment and setting the flag, so the catch blocks know
				// exactly when alh has to be decremented again.
				Interlocked.Increment(ref alh);
				flag = true;
			}
			byc(self);
		}
		catch (Exception exception)
		{
			// The counter is rolled back only if it was actually raised, and only then is the
			// failure reported.
			if (flag)
			{
				ReleaseOnFailure(self, exception);
			}
			ThrowLoadFailure(GetHandleString((gt*)self), exception);
		}
		catch
		{
			if (flag)
			{
				ReleaseOnFailure(self, null);
			}
			ThrowLoadFailure(GetHandleString((gt*)self), (Exception)null);
		}
	}

	internal unsafe static b.LanguageSupport* CreateGcHandleWrapper(b.LanguageSupport* self)
	{
		// The language-support struct starts with the same GCHandle field that gt uses, so it
		// shares gt's allocate, set, get and free helpers.
		AllocateGcHandle((gt*)self);
		return self;
	}

	internal unsafe static void FreeLanguageSupportHandle(b.LanguageSupport* self)
	{
		// Frees and zeroes the message handle; GetHandleString must not be called on it after
		// this.
		FreeGcHandleGt((gt*)self);
	}

	[DebuggerStepThrough]
	internal unsafe static gt* AllocateGcHandle(gt* self)
	{
		// The handle starts with a null target; SetHandleString fills it in later, and
		// FreeGcHandleGt releases it.
		IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
		*(long*)self = (long)intPtr.ToPointer();
		return self;
	}

	[DebuggerStepThrough]
	internal unsafe static System.ValueType GetModuleValueType()
	{
		// A null token gives null; otherwise the token is read back as a GCHandle and returned
		// boxed.
		if (ModuleHandleToken != null)
		{
			IntPtr intPtr = new IntPtr(ModuleHandleToken);
			return GCHandle.FromIntPtr(intPtr);
		}
		return null;
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsModuleHandleSet()
	{
		// Set means byp currently returns a non-null lock object.
		int num = ((byp() != null) ? 1 : 0);
		return (byte)num != 0;
	}

	[DebuggerStepThrough]
	internal unsafe static void EnsureModuleHandle()
	{
		// A new lock object is created and handed to byo only when none exists, and the depth is
		// reset to 0 at that point, so after the increment below the first caller's depth is 1.
		if (!IsModuleHandleSet())
		{
			object o = new object();
			ModuleHandleToken = null;
			byo(o);
			InitializationDepth = 0;
		}
		// Every call raises the depth, so each call needs a matching DecrementInitDepth.
		InitializationDepth++;
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool TryEnterModuleLock()
	{
		bool result = false;
		// Returns false without locking when no lock object exists, so a caller should call
		// TryExitModuleLock only after this returned true.
		if (IsModuleHandleSet())
		{
			Monitor.Enter(byp());
			result = true;
		}
		return result;
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool TryExitModuleLock()
	{
		bool result = false;
		// Exits the monitor on the same byp object; calling this without holding that lock makes
		// Monitor.Exit throw SynchronizationLockException.
		if (IsModuleHandleSet())
		{
			Monitor.Exit(byp());
			result = true;
		}
		return result;
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool EnsureModuleInitialized()
	{
		// Raises the depth whether or not a lock object already existed, and then reports whether
		// one exists now.
		EnsureModuleHandle();
		return IsModuleHandleSet();
	}

	[DebuggerStepThrough]
	internal static void DecrementInitDepth()
	{
		int num = InitializationDepth - 1;
		InitializationDepth = num;
		// byq runs only when the depth drops from 1 to 0, so nested users keep the module state
		// alive until the last one leaves.
		if (num == 0)
		{
			byq();
		}
	}

	[DebuggerStepThrough]
	internal unsafe static int _initatexit_m()
	{
		int result = 0;
		if (EnsureModuleInitialized() == true)
		{
			// 256 bytes hold 32 eight-byte function pointers, which is the capacity written to
			// alr.
			IntPtr intPtr = Marshal.AllocHGlobal(256);
			als = (delegate*<void>*)_encode_pointer(intPtr.ToPointer());
			// Start and end are set equal, so the new exit list begins empty; only the encoded
			// start pointer is kept.
			alt = als;
			alr = 32ul;
			result = 1;
		}
		// Returns 1 only when module initialization succeeded, and 0 otherwise.
		return result;
	}

	[DebuggerStepThrough]
	internal unsafe static int _initatexit_app_domain()
	{
		if (EnsureModuleInitialized() == true)
		{
			IntPtr intPtr = Marshal.AllocHGlobal(256);
			__onexitbegin_app_domain = (delegate*<void>*)_encode_pointer(intPtr.ToPointer());
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32ul;
		}
		// Unlike _initatexit_m, this reports 1 even when the list was not allocated.
		return 1;
	}

	[DebuggerStepThrough]
	internal static ModuleHandle GetThisModuleHandle()
	{
		// Taken from the module that defines b.ThisModule, so tokens resolve against this
		// assembly's metadata.
		return typeof(b.ThisModule).Module.ModuleHandle;
	}

	[DebuggerStepThrough]
	internal unsafe static delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
	{
		// The function-pointer value is treated as a metadata method token, resolved in this
		// module, and replaced by the method's native entry point.
		RuntimeMethodHandle runtimeMethodHandle = GetThisModuleHandle().ResolveMethodHandle((int)(nint)methodToken);
		IntPtr functionPointer = runtimeMethodHandle.GetFunctionPointer();
		return (delegate*<void*>)functionPointer.ToPointer();
	}
}
