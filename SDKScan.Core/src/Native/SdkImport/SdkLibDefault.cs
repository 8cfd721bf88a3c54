using System.Runtime.InteropServices;
using System;

namespace SDKScan.Core.Native.SdkImport;

using SDKScan.Core.SdkTypes;



/// <summary>
/// P/Invokes calls to the native library kavsdk.
/// </summary>
internal unsafe class SdkLibDefault
{
    /// <summary>
    /// Every import in this class binds to this one name, so changing it repoints them all at once.
    /// The runtime adds the platform's own prefix and extension when it looks the library up
    /// (kavsdk.dll on Windows, libkavsdk.so on Linux), so the name stays bare here. Because every
    /// entry point sets SetLastError, the OS error from each call can be read with
    /// Marshal.GetLastPInvokeError straight after it returns, before any other interop call
    /// overwrites it. The class is unsafe because the signatures pass raw pointers. The caller must
    /// keep each buffer or string alive and unmoved for as long as the library may use it: fixed or
    /// pinned memory, or unmanaged memory from Marshal.
    /// </summary>
    private const string LibName = "kavsdk";

    #region KAV_GetVersion
    // This function allows applications to determine the build version of the KAV SDK.
    // Keyword arguments:
    //   version _( out )_ - required parameter that returns version information
    // returns:
    //   KLAV_OK - is always returned
    // note:
    //    This function is obsolete. You can avoid this function in your application.
    // Please use KAV_GetSdkVersion() from libklsdkinfo<platform>.so.<arch> , instead.
    [DllImport(LibName,  SetLastError = true)]
    internal static extern KLAV_ERR KAV_GetVersion(KAV_version_t* version);
    #endregion KAV_GetVersion

    #region KAV_GetKLAV_CONTEXT
    // KAV_GetKLAV_CONTEXT - function allows getting object of KLAV_Context type from kav_context type
    // Keyword arguments:
    //   ctx - required parameter that defines the scanning context.
    // returns:
    //   reference of KLAV_Context or null in a case of fault.
    [DllImport(LibName, SetLastError = true)]
    internal static extern KLAV_Context* KAV_GetKLAV_CONTEXT(kav_context* ctx);
    #endregion KAV_GetKLAV_CONTEXT

    #region KAV_GetKlavEngine
    // KAV_GetKlavEngine - function allows getting object of KLAV_ENGINE type from KAV_Session type
    // Keyword arguments:
    //   session - required parameter that defines KAV base instance.
    // returns:
    //   reference of KLAV_ENGINE or null in a case of fault.
    [DllImport(LibName, SetLastError = true)]
    internal static extern KLAV_Engine* KAV_GetKlavEngine(KAV_Session* session);
    #endregion KAV_GetKlavEngine

    #region KAV_GetContext
    // This function allows the current context of the scanning to be retrieved while scanning an object.
    // Keyword arguments:
    //    session _( in )_ - effective base instance
    //    klavCtx _( in )_ - context of scanning
    // returns:
    //    KLAV_ERR_OK - context is returned successfully;
    //    KLAV_EFAULT - incorrect parameters (e.g. the pointer session is NULL;
    //                  in this case, GetLastSdkError() returns NULL)
    //
    // note:
    //    In general, you should not need to use this function.
    //    Memory management interface should be used to obtain the pointer, instead.    
    [DllImport(LibName, SetLastError = true)]
    internal static extern kav_context* KAV_GetContext(KAV_Session* session, KLAV_Context* klavCtx);
    #endregion KAV_GetContext

    #region KAV_GetPropertyStr
    // This function allows retrieving the value of a 'string' property.
    // Keyword arguments:
    //    props _( in )_ - properties collection where we're looking for a desired property;
    //    code  _( in )_ - code of the desired property.
    // returns:
    //    pointer to property value or NULL if property value is incorrect;
    //                  checks KAV_GetLastError() for details.
    // See also:
    //    KAV_SetPropertyStr()
    [DllImport(LibName,  SetLastError = true)]
    internal static extern sbyte* KAV_GetPropertyStr(KLAV_Properties* props, uint code);
    #endregion KAV_GetPropertyStr

    #region KAV_SetPropertyStr
    // KAV_SetPropertyStr - function allows setting the value of 'string'-typed property
    // Keyword arguments:
    //   props - properties collections - a list that allows searching for a required property
    //   code  - a property code
    //   b     - string that is assigned to the property
    // returns:
    //   KLAV_OK -  if operation completed successfully (non-zero in any other case)
    [DllImport(LibName, SetLastError = true)]
    internal static extern int KAV_SetPropertyStr(KLAV_Properties* props, uint code, IntPtr b);
    #endregion KAV_SetPropertyStr

    #region KAV_GetPropertyBin
    // KAV_GetPropertyBin - function allows getting the value of 'binary'-typed property
    // Keyword argument:
    //  props - properties collection that helps in searching for required property
    //  code  - a property code
    //  psize - _out_ parameter that returns a size of binary data
    // returned value:
    //  reference of binary data or NULL on a fault.
    [DllImport(LibName,  SetLastError = true)]
    internal static extern byte* KAV_GetPropertyBin(KLAV_Properties* props, uint code, ulong* psize);
    #endregion KAV_GetPropertyBin

    #region KAV_SetPropertyBin
    // KAV_SetPropertyBin - function allows setting the value of 'binary'-typed property
    // Keyword argument:
    //  props - properties collection that helps search for required property
    //  code  - a property code
    //  b     - a binary data to be assignated
    //  size  - size of binary data
    // returned value:
    //  KLAV_OK - operation passed (non-zero in any other case)
    [DllImport(LibName,  SetLastError = true)]
    internal static extern int KAV_SetPropertyBin(KLAV_Properties* props, uint code, IntPtr b, ulong psize);
    #endregion KAV_SetPropertyBin

    #region KAV_GetPropertyInt
    // KAV_GetPropertyInt - function allows getting the value of 'Integer'-typed property
    // Keyword argument:
    //     props - properties collection that helps searching for required property
    //     code  - a property code
    // returned value:
    //     the required value of property , in a case of fault function will return zero.
    //     checks KAV_GetLastError() for details.
    [DllImport(LibName,  SetLastError = true)]
    internal static extern int KAV_GetPropertyInt(KLAV_Properties* props, uint code);
    #endregion KAV_GetPropertyInt

    #region KAV_GetPropertyUInt
    // KAV_GetPropertyUInt - function allows getting the value of 'Unsigned Integer'-typed property
    // Keyword argument:
    //  props - properties collection that helps searching for required property
    //  code  - a property code
    // returned value:
    //  the required value of property , in a case of fault function will return zero and GetLastSdkError() function_
    //  returns useful information about occured error.
    // note:
    //    zero value is correct too in the case a function completed successfully.
    //    So, function GetLastSdkError() should be used for additional clarification!
    [DllImport(LibName,  SetLastError = true)]
    internal static extern uint KAV_GetPropertyUInt(KLAV_Properties* props, uint code);
    #endregion KAV_GetPropertyUInt

    #region KAV_SetPropertyInt
    /// <summary>
    /// This sets a 32-bit signed 'Integer' property by its code in the given property collection.
    /// The result is the raw int status from the native side, not a bool and not KLAV_ERR, so
    /// compare it with the success code explicitly. This import uses the platform's default calling
    /// convention, like the KAV_GetPropertyInt and KAV_GetPropertyUInt imports above, which
    /// are plain C too. Keep each declaration matched to how the native function is exported,
    /// because a calling-convention mismatch can corrupt the call on 32-bit processes. The value
    /// goes by value as a C int. Anything wider must go through KAV_SetPropertyLong or
    /// KAV_SetPropertyULong, because narrowing a long to int silently drops the high bits. For
    /// example, 4294967296 (2^32) becomes 0.
    /// </summary>
    [DllImport(LibName,  SetLastError = true)]
    internal static extern int KAV_SetPropertyInt(KLAV_Properties* props, uint code, int value);
    #endregion KAV_SetPropertyInt

    #region KAV_PrepareMemoryScan
    /*
     The function PrepareMemoryScan() allows an antivirus scanning to be associated with a specified block of memory.
     After execution of this function the content of memory buffer can be extracted through calling the method ReadObjectData().
     PrepareMemoryScan() function can be called by several times for one context (successively) for an extension of adjacent memory block(s).
     If a memory block is already associated with the context, the function PrepareMemoryScan() will re-create the context and all containers what might be created. 
     It is expected that the following argument calling this function:
     ctx - context to which we append a memory block;
     memory - a pointer to a memory block (without copying of its content);
     size - size of the memory block.    
    */
    [DllImport(LibName,  SetLastError = true)]
    internal static extern KLAV_ERR KAV_PrepareMemoryScan(kav_context* ctx, void* memory, ulong size);
    #endregion KAV_PrepareMemoryScan

    #region KAV_PrepareFileScan
    /*
     The function PrepareFileScan() allows antivirus scanning of a file with defined in the file name1.
     After executing of this function the content of file can be extracted through calling the method ReadObjectData().
     PrepareFileScan() function can be called for one context only once.
     Please note that the scan settings should be defined in the context before calling PrepareFileScan() function.
     The function parameter 'fileName' defines a file name for scanning.
    */
    [DllImport(LibName,  SetLastError = true)]
    internal static extern KLAV_ERR KAV_PrepareFileScan(kav_context* ctx, sbyte* fileName );

    #endregion KAV_PrepareFileScan

    #region KAV_GetObjectName
    // KAV_GetObjectName - function allows getting the name of object that has been associated with context.
    //  Keyword argument:
    // ctx - reference of context that is being investigated
    // returned value:
    // string with name of object - will be returned successfully
    // NULL  - an unexpected error occurred, function KAV_GetLastError() can be called for detail
    // note:
    //     function was created for debugging purpose and should not be used in normal execution of antivirus committed objects' scanning.
    [DllImport(LibName,  SetLastError = true)]
    internal static extern sbyte* KAV_GetObjectName(void* ctx);
    #endregion KAV_GetObjectName

    #region KAV_GetObjectSize
    // KAV_GetObjectSize - function allows getting the total size of the object that has been attached to context  
    // Keyword argument:
    //  ctx     - a reference of context that is being investigated
    //  size _out_ - a reference that returns size of committed object
    // returned value:
    //  0 if operation passed successfully (non-zero in any other case)
    // note:
    //    The function was created for debugging purpose and should not be used in regular scanning process.
    [DllImport(LibName,  SetLastError = true)]
    internal static extern int KAV_GetObjectSize(void* ctx, ulong * size);
    #endregion KAV_GetObjectSize

    #region KAV_PrepareIOScan
    // The function PrepareIOScan() allows to associate the antivirus scanning with arbitrary IO accessors.
    // Keyword arguments:
    //     ctx    - context
    //     io     - reference of instance of KAV_IO - virtual class with defined IO accessors methods
    //     arg    - reference of property bag as initialization arguments for object that spontaneously extends the KAV IO instance.
    // returned value:
    //    KLAV_OK or KLAV_EFAULT - incorrect parameter(s)
    [DllImport(LibName,  SetLastError = true)]
    internal static extern KLAV_ERR KAV_PrepareIOScan(kav_context* ctx, void* io, void* arg);

    #endregion KAV_PrepareIOScan

    #region KAV_SetPropertyLong
    // KAV_SetPropertyLong - function allows to assign the value of 'Long Int'-typed property in the specified property bag
    // Keyword argument:
    //    props - properties collection that allows to search for required property
    //    code  - a property code
    // value - setting value
    // returned value:
    //     KLAV_OK - if operation is completed successfully (non-zero is returned in all other cases)
    [DllImport(LibName,  SetLastError = true)]
    internal static extern int KAV_SetPropertyLong(KLAV_Properties* props, uint code, long value);
    #endregion KAV_SetPropertyLong

    #region KAV_GetPropertyLong
    // KAV_GetPropertyLong - function allows to get the value of 'Long'-typed property
    // Keyword argumen:t
    //     props - properties collection that helps to search for the required property
    //     code  - a property code
    // returned value:
    //     the required value of property , in a case of fault function will return zero and GetLastSdkError() function 
    //     returns useful information about occured error.
    // note:
    //     zero value is correct too in the case a function completed successfully. 
    //     So, function GetLastSdkError() should be used for additional clarification!
    [DllImport(LibName,  SetLastError = true)]
    internal static extern long KAV_GetPropertyLong(KLAV_Properties* props, uint code);
    #endregion KAV_GetPropertyLong

    #region KAV_SetPropertyTime
    // KAV_SetPropertyTime - function allows to assign the value of 'DateTime'-typed property in the specified property bag
    // Keyword argument:
    //     props - properties collection that allows to search for required property
    //     code  - a property code
    // value - setting value
    // returned value:
    //     KLAV_OK - if operation is completed successfully (non-zero is returned in all other cases)
    [DllImport(LibName,  SetLastError = true)]
    internal static extern int KAV_SetPropertyTime(KLAV_Properties* props, uint code, ulong value);
    #endregion KAV_SetPropertyTime

    #region KAV_GetPropertyTime
    // Function KAV_GetPropertyTime allows getting the value of 'DateTime'-typed property
    // Keyword arguments:
    //    props - properties collection that helps with the search for the required property
    //    code  - property code
    // returned value:
    //    the required value of property , in a case of fault function will return zero and GetLastSdkError() function 
    //    returns useful information about occurred error.
    // note:
    //    zero value is correct too in the case a function completed successfully.So, function GetLastSdkError() should be used for additional clarification!
    [DllImport(LibName,  SetLastError = true)]
    internal static extern ulong KAV_GetPropertyTime(KLAV_Properties* props, uint code);

    #endregion KAV_GetPropertyTime

    #region KAV_SetPropertyULong
    // KAV_SetPropertyULong - function allows setting the value of 'Unsigned Long Int'-typed property in the specified property bag
    // Keyword argument:
    //  props - properties collection that allows to search for required property
    //  code  - a property code
    //  value - setting value
    // returned value:
    //  KLAV_OK - if operation is completed successfully (non-zero is returned in all other cases)
    [DllImport(LibName,  SetLastError = true)]
    internal static extern int KAV_SetPropertyULong(KLAV_Properties* props, uint code, ulong value);
    #endregion KAV_SetPropertyULong

    #region KAV_GetPropertyULong
    // KAV_GetPropertyULong - function allows to get the value of 'Unsigned Long'-typed property
    // Keyword argument:
    //  props - properties collection that allows to search for required property
    //  code  - a property code
    // returned value:
    //  the required value of property , in a case of fault function will return zero and GetLastSdkError()
    //  function returns useful information about occurred error.
    // note:    zero value is correct too in the case a function completed successfully.
    //          So, function GetLastSdkError() should be used for additional clarification!
    [DllImport(LibName,  SetLastError = true)]
    internal static extern ulong KAV_GetPropertyULong(KLAV_Properties* props, uint code);
    #endregion KAV_GetPropertyULong

    #region KAV_GetPropertyPtr
    // KAV_GetPropertyPtr - function allows getting the value of ptr-typed property in the specified properties collection
    // Keyword argument:
    //    props - properties collection that allows to search for required property
    //    code  - a property code
    // returned value:
    //    value of property in case of success (NULL is returned in a fault case, function GetLastSdkError() can be called for additional information)
    [DllImport(LibName,  SetLastError = true)]
    internal static extern void* KAV_GetPropertyPtr(KLAV_Properties* props, uint code);
    #endregion KAV_GetPropertyPtr

    #region KAV_EnableInternalCallbacks
    // KAV_EnableInternalCallbacks - function allows the activation of predefined callbacks
    // Keywords arguments:
    //    session is effective session
    // returned value:
    //    KLAV_OK or KLAV_EFAULT
    [DllImport(LibName,  SetLastError = true)]
    internal static extern KLAV_ERR KAV_EnableInternalCallbacks(KAV_Session* session);
    #endregion KAV_EnableInternalCallbacks

    #region KAV_SetDebugAPI
    // KAV_SetDebugAPI - function allows setting the appropriate debugging API interface for OLE2 parsing (for debugging purpose)
    // It is expected that the following argument calling this function:
    // eng is effective session
    // api is debug API
    // returned value:
    //    KLAV_OK or KLAV_EFAULT - if error occurred
    [DllImport(LibName,  SetLastError = true)]
    internal static extern KLAV_ERR KAV_SetDebugAPI(KAV_Session* eng, void* api);
    #endregion KAV_SetDebugAPI

    #region KAV_CreateSession
    // KAV_CreateSession - creating new SDK session. New KAV environment is created here.
    // Keyword arguments:
    //    mem_ops              - memory operations handler
    //    mem_ops_user_arg     - memory operations handler parameter. If NULL, directly memory management is used with the help of new[] and delete[].
    //                           So, in other cases an own defined memory management mechanism is used. 
    //    psession _out_       - pointer to new environment session object.
    // returns:
    //    KLAV_OK              - a newly created SDK session is returned in psession.
    //    KLAV_EFAULT          - a null session object is returned, GetLastSdkError() can be checked for further information. 
    [DllImport(LibName,  SetLastError = true)]
    internal static extern KLAV_ERR KAV_CreateSession(void* mem_ops, void* mem_ops_user_arg, KAV_Session** psession);
    #endregion KAV_CreateSession

    #region KAV_DestroySession
    // KAV_DestroySession function destroys previously created SDK session with all related things
    // Keyword argument:
    // session _( in )_ - current session
    // returned value:
    // KLAV_OK - on success
    // KLAV_EFAULT - in case of error, fault indication can be clarified with GetLastSdkError() function information.
    [DllImport(LibName, SetLastError = true)]
    internal static extern KLAV_ERR KAV_DestroySession(KAV_Session* session);
    #endregion KAV_DestroySession

    #region KAV_LoadBase
    // KAV_LoadBase - function allows to initialize all databases and mandatory modules for the antivirus engine
    // Keyword arguments:
    //     session._( in )_ - effective base instance
    //     parms  _( in )_ - an argument that describes where databases should be searched and loaded from.
    // returned value:
    //     KLAV_OK or KLAV_EFAULT
    // note1: parms can be NULL, in this case environment variable KLAV_BASES_PATH should be set, 
    //        it should point to the folder containing databases with a name multicore.db.
    // note2: the default settings are used in the case FILTER_CONFIG_PATH or FILTER_SCRIPT_PATH are not defined in parms
    [DllImport(LibName, SetLastError = true)]
    internal static extern KLAV_ERR KAV_LoadBase(KAV_Session* session, KAV_load_params * parms);
    #endregion KAV_LoadBase

    #region KAV_SetEngineInterface
    // KAV_SetEngineInterface - function allows to set the engine interface object
    // Keyword arguments:
    //  session - effecte session
    //  ifc_id  - interface constant
    //  ifc     - new interface object
    // returns:
    //  KLAV_OK or KLAV_EFAULT - incorrect parameters (e.g. null session)
    // note:
    //    In general, you should avoid the usage of this function, because interfaces should be connected in KAV initialization.
    //    In future all functions performing similar action will be marked as obsolete.
    [DllImport(LibName, SetLastError = true)]
    internal static extern KLAV_ERR KAV_SetEngineInterface(KAV_Session* session, uint ifc_id, void* ifc );
    #endregion KAV_SetEngineInterface

    #region KAV_SetCallbackHandler
    // Function KAV_SetCallbackHandler allows we to associate a callback handler function with an effective session. 
    // Keyword arguments:
    //    session _( in )_ - current base instance
    //    pfn _( in )_ - callback handler function
    //    callback_user_arg _( in )_ - user-defined argument for callback handling function.
    // returned value:
    //    KLAV_OK, or KLAV_EFAULT - if input information is incorrect.
    // caution:
    //   the function KAV_SetCallbackHandler associates the specified callback with the current session. 
    //   This callback will be available for all contexts of scanning associated with the current session.    
    [DllImport(LibName, SetLastError = true)]
    internal static extern KLAV_ERR KAV_SetCallbackHandler(KAV_Session* session, void* pfn, void* callback_user_arg );
    
    #endregion KAV_SetCallbackHandler

    #region KAV_SetEnginePreLoadCallback
    // KAV_SetEnginePreLoadCallback - function allows setting the user callback function for executing just before loading the scan engine
    // Keyword arguments:
    //    session _( in )_ - effective base instance
    //    pfn _( in )_ - an address of a callback function
    //    callback_user_arg _( in )_ - argument
    // returned value:
    //    KLAV_OK or KLAV_EFAULT - incorrect parameters (e.g. the pointer session is NULL; in this case, GetLastSdkError() returns NULL)
    [DllImport(LibName, SetLastError = true)]
    internal static extern KLAV_ERR KAV_SetEnginePreLoadCallback(KAV_Session* session, void* pfn, nint callback_user_arg);
    #endregion KAV_SetEnginePreLoadCallback

    #region KAV_SetTempIO
    // KAV_SetTempIO - function allows to assign IO accessors to SDK environment, which will be used as space for temporal objects spawned during the object scanning.
    // Keyword arguments:
    //    session – effective base instance.
    //    ops – IO accessors.
    //    arg – arguments that should be passed to call creation function for the temporal IO object.
    // returns:
    //KLAV_OK – everything is OK,
    //KLAV_EFATAL –
    // note:
    //    In general, you should not rely upon this function usage, because ops and args should be already assigned in general SDK initialization with the help of KAV_SetIoObjectsParms() or KAV_CreateSession2().
    [DllImport(LibName, SetLastError = true)]
    internal static extern KLAV_ERR KAV_SetTempIO(KAV_Session* session, void* ops, void* arg);
    #endregion KAV_SetTempIO

    #region KAV_SetLogger
    // KAV_SetLogger - function allows setting the logger for an effective session. 
    // The file log.ini - which contains log parameters - is located in the folder with SDK.
    // Keyword arguments:
    //    session _( in )_ - current base instance
    //    paramters include pfn, logger_user_arg - logger and its parameter
    // returns:
    // KLAV_OK is returned upon on success. Otherwise, error code is returned.
    [DllImport(LibName, SetLastError = true)]
    internal static extern KLAV_ERR KAV_SetLogger(KAV_Session* session, void* pfn, void* logger_user_arg);

    #endregion KAV_SetLogger

    #region KAV_GetTopContext
    // KAV_GetTopContext - function allows to get access to context for the root archive.
    // Keyword argument:
    //   context - current scanning context.
    // returned value:
    //    returns actual context which presents the object of super-object, or the actual context is returned if there is no super-object.
    [DllImport(LibName,  SetLastError = true)]
    internal static extern kav_context* KAV_GetTopContext(kav_context * context);
    #endregion KAV_GetTopContext

    #region KAV_GetContextData
    // KAV_GetContextData - allows to get data context
    // The following argument calling this function:
    // context - current context
    // returned value:
    //      usr_data - previously isnstalled data (otherwise NULL).
    [DllImport(LibName,  SetLastError = true)]
    internal static extern void * KAV_GetContextData(kav_context* context);
    #endregion KAV_GetContextData

    #region KAV_CreateContext
    // KAV_CreateContext - creates context with default pre-loading scan settings and default IO.
    // Keyword arguments:
    //  session - an active base instance. All sessions should be initialized by session_create.
    //  mem_ops_user_arg - argument for memory allocation/deallocation. NULL might be specified.
    //  pctx - returns the context object.
    [DllImport(LibName,  SetLastError = true)]
    internal static extern KLAV_ERR KAV_CreateContext(KAV_Session* session, void* mem_ops_user_arg, kav_context ** pctx);
    #endregion KAV_CreateContext

    #region KAV_DestroyContext
    // KAV_DestroyContext - destroys the scanning context. 
    // Keyword argument:
    //     ctx  - the context to be destroyed.
    [DllImport(LibName,  SetLastError = true)]
    internal static extern KLAV_ERR KAV_DestroyContext(kav_context* ctx);
    #endregion KAV_DestroyContext

    #region KAV_ReadObjectData
    // Function KAV_ReadObjectData extracts the data of an object. Purpose for function call: data extraction as well as asynchronous messaging. 
    // Keywords arguments:
    // ctx   - a necessary parameter that points to the Object Scanning Context;
    //    pos - an initial position in a file where data will be extracted;
    //    buf - buffer address where data will be extracted;
    //    bufsize - buffer size in bytes where data will be extracted;
    //    read _(out)_ - actual written bytes number (out parameter, assuming read != NULL).
    // On error, handle the return value of KAV_ReadObjectData() function, or process native exceptions. Natively thrown exceptions are deemed a programmers’ fault, since they are not intended to be caught and handled appropriately. KAVDotNET reuses default scanning process of KAV itself. These are extremely rare, so, for an instance, .Net application handles native exceptions as unknown exceptions.    
    [DllImport(LibName, SetLastError = true)]
    internal static extern KLAV_ERR KAV_ReadObjectData(kav_context* ctx, long pos, void * buf, uint bufsize, uint * read);
    #endregion KAV_ReadObjectData

    #region KAV_SetContextData
    // KAV_SetContextData - allows to install current data of a context
    // The following arguments calling this function:
    // context  - a pointer to a context
    // usr_data - a pointer to previously installed data. Null pointer can be specified, or the previously installed data are removed and the context is restored to initial value.
    // The function returns the value of KLAV_E_OK in the case of successful completion, or KLAV_EFAULT in a case of error caused by illegal parameters.
    [DllImport(LibName, SetLastError = true)]
    internal static extern KLAV_ERR KAV_SetContextData(kav_context* context, void* usr_data);
    #endregion KAV_SetContextData

    #region KAV_SetObjectName
    // Function KAV_SetObjectName allows to associate the name of the checked object with context. 
    //Keyword arguments:
    //ctx - context that is being initialized
    //fileName - name of the checked object
    [DllImport(LibName, SetLastError = true)]
    internal static extern KLAV_ERR KAV_SetObjectName(kav_context* ctx, sbyte * fileName);
    #endregion KAV_SetObjectName

    #region KAV_ProcessContext
    // KAV_ProcessContext - antivirus scanning module that starts the execution of committed context. 
    // This function terminates when the object is scanned. 
    // Keyword arguments:
    //    ctx             - antivirus context (file, buffer etc.) that should be scanned.
    //    settings _in_ - this parameter sets the scan settings and defines the list of reports to be generated.
    //      You can set NULL in case the settings were intialized with IO properties and were extended with the help of KAV_GetIoProperties.
    [DllImport(LibName, SetLastError = true)]
    internal static extern KLAV_ERR KAV_ProcessContext(kav_context* ctx, kav_scan_settings_t* settings);
    #endregion KAV_ProcessContext

    #region KAV_ProcessContextWithAction
    // KAV_ProcessContextWithAction - the execution of antivirus scanning upon committed context.
    // Keyword arguments:
    //    ctx _( in )_ - Object Scanning Context;
    //    settings _( in )_ - pointer to structure that defines scanning settings; 
    //      You can set NULL in case the settings were intialized with IO properties and were extended with the help of KAV_GetIoProperties.
    //    action _( in )_ - action string.
    [DllImport(LibName, SetLastError = true)]
     internal static extern KLAV_ERR KAV_ProcessContextWithAction(kav_context* ctx, kav_scan_settings_t* settings, sbyte* action);
    #endregion KAV_ProcessContextWithAction

    #region KAV_GetIoProperties
    // Function KAV_GetIoProperties gets the existing properties, including IO.
    // Keyword arguments:
    // context _( in )_ - Object Scanning Context;
    // returned value is the properties collection or NULL on error.
    [DllImport(LibName, SetLastError = true)]
    internal static extern KLAV_Properties* KAV_GetIoProperties(kav_context* context);
    #endregion KAV_GetIoProperties

    #region KAV_GetBaseInfo
    // KAV_GetBaseInfo - function returns information about the base(s) in KAV
    // Keyword argument:
    // session - effective session
    // pinfo   - pointer to structure returning information about databases
    // returns:
    //    KLAV_ERR_OK - a successful execution; information about databases is returned in *pinfo
    //    KLAV_EFAULT - incorrect parameters (e.g. the pointer session is NULL;
    //    in this case, GetLastSdkError() returns NULL)
    [DllImport(LibName, SetLastError = true)]
    internal static extern KLAV_ERR KAV_GetBaseInfo(KAV_Session* session, kav_base_info_t* pinfo);
    #endregion KAV_GetBaseInfo

}
