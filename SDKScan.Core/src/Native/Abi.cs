using System;
using SDKScan;
using SDKScan.Core.SdkTypes;
using System.Collections.Generic;
using System.Runtime.InteropServices;


namespace SDKScan.Core.Native;
/// <summary>
/// Subclasses supply every native call and the list of engine versions they accept. This base adds
/// only the version check, a stats string and the disposal pattern. It holds no native handle of
/// its own.
/// </summary>
public abstract class Abi : IDisposable
{
    public Abi(CallAbi c) {
        // The given CallAbi is stored as is, and no native call happens while the object is being
        // built.
        CallAbi = c;
    }
    
    bool disposedValue;

    /// <summary>
    /// Set once in the constructor and never replaced. The constructor does not check it for null.
    /// </summary>
    public readonly CallAbi CallAbi;
    /// <summary>
    /// The base list is empty, so CheckVersion always returns false unless a subclass overrides
    /// this. A new array is built on every access, so changes to the returned array do not persist.
    /// </summary>
    public virtual KAV_version_t[] SupportedVersions { get => new KAV_version_t[] { }; }

    public unsafe KAV_version_t GetVersion() {
        // A local on the stack does not move, so its address can go to native code without
        // pinning. It is only read after KAV_GetVersion has written it, or after the zero fallback
        // below.
        KAV_version_t ver;
        // A failed native call turns into an all-zero version rather than an exception.
        // CheckVersion then rejects it unless some supported entry itself has Major 0 and Minor 0.
        if (KAV_GetVersion(&ver) != KLAV_ERR.KAV_OK) {
            ver = new(0u, 0u, 0u, 0u);
        }

        return ver;
    }
    /// <summary>
    /// True when the engine's Major and Minor equal those of any entry in SupportedVersions.
    /// Callers get no error detail, whether the version is outside the list or could not be read at
    /// all.
    /// </summary>
    public bool CheckVersion() {
        KAV_version_t v = GetVersion();
        // An empty SupportedVersions skips the loop and reports the version as unsupported.
        foreach (var item in SupportedVersions) {
            if (item.Major == v.Major && item.Minor == v.Minor) { return true; }
        }
        return false;

    }

    /// <summary>
    /// This only records that disposal happened and frees nothing. Subclasses that own native
    /// resources override it and check disposing. When disposing is false, the call comes from the
    /// finalizer, and other managed objects must not be touched.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
        // The flag makes repeated Dispose calls, and a finalizer run after Dispose, do nothing.
        if (!disposedValue) {
            disposedValue = true;
        }
    }

    /// <summary>
    /// Base output is only the runtime type name. Subclasses override it to add their own counters.
    /// </summary>
    public virtual string GetStats() {
        return $"{GetType()}";
    }
    // Попросите среду выполнения .NET вызвать метод Finalize для объекта 
    // перед сборкой мусора. Этого нельзя сделать в методе Dispose 
    // класса IDisposable, когда уборка мусора не предсказуема.
    ~Abi() {
        // Не изменяйте этот код. Разместите код очистки в методе "Dispose(bool disposing)".
        Dispose(disposing: false);
    }

    /// <summary>
    /// SuppressFinalize comes after cleanup. If Dispose(true) throws, the finalizer still runs
    /// later.
    /// </summary>
    public void Dispose() {
        // Не изменяйте этот код. Разместите код очистки в методе "Dispose(bool disposing)".
        Dispose(disposing: true);
        // Прекратить финализацию, чтобы не вызывать GC
        GC.SuppressFinalize(this);
    }


    /// <summary>
    /// Writes the version into storage the caller provides and returns KLAV_ERR.KAV_OK on success.
    /// GetVersion relies on that status to decide whether the written value can be used.
    /// </summary>
    public abstract unsafe KLAV_ERR KAV_GetVersion(KAV_version_t* version);

        /// <summary>
        /// Получение указателя на внутренний контекст процессинга
        /// </summary>
        /// <param name="ctx">Контекст обработки объекта<param>
        /// <returns>Внутренний контекст процессинга<returns>
        public abstract unsafe KLAV_Context* KAV_GetKLAV_CONTEXT(kav_context* ctx);

        /// <summary>
        /// Получение указателя KLAV_Engine из SDKSession
        /// </summary>
        /// session Экземпляр SDK
        /// <returns>Указатель на движок<returns>
        public abstract unsafe KLAV_Engine* KAV_GetKlavEngine(KAV_Session* session);

        /// <summary>
        /// Получение указателя контекста процессинга из экземпляра SDK
        /// </summary>
        /// session Экземпляр SDK
        /// klavCtx Внутренний контекст течения процессинга
        /// <returns>Указатель на контекст процессинга<returns>
        public abstract unsafe kav_context* KAV_GetContext(KAV_Session* session, KLAV_Context* klavCtx);


        /// <summary>
        /// Получение строкового значения настройки SDK
        /// </summary>
        /// props Свойства контекста проверки объекта
        /// code Код настройки SDK
        /// <returns>NULL, если настройка не установлена. Если настройка установлена, указатель на значение. Пустая строка может возвращаться как NULL<returns>
        public abstract unsafe sbyte* KAV_GetPropertyStr(KLAV_Properties* props, uint code);

        /// <summary>
        /// Установка строкового значения настройки SDK
        /// </summary>
        /// props Свойства контекста проверки объекта
        /// code Код настройки SDK
        ///  b Значение настройки SDK
        /// <returns>0 (K_OK) в случае успеха, иначе – код ошибки<returns>
        public abstract unsafe int KAV_SetPropertyStr(KLAV_Properties* props, uint code, IntPtr b);



        /// <summary>
        /// Получение бинарного значения настройки SDK
        /// </summary>
        /// props Свойства контекста проверки объекта
        /// code Код настройки SDK
        ///  psize Размер значения настройки SDK
        /// <returns>NULL, если настройка не установлена. Если настройка установлена, указатель на значение<returns>
        public abstract unsafe byte* KAV_GetPropertyBin(KLAV_Properties* props, uint code, ulong* psize);

        /// <summary>
        /// Установка бинарного значения настройки SDK
        /// </summary>
        /// props Свойства контекста проверки объекта
        /// code Код настройки SDK
        /// b Значение настройки SDK
        /// psize Размер значения настройки SDK
        /// <returns>0 (K_OK) в случае успеха, иначе – код ошибки<returns>
        public abstract unsafe int KAV_SetPropertyBin(KLAV_Properties* props, uint code, IntPtr b, ulong psize);


        /// <summary>
        /// Получение целочисленного (32-bit) значения настройки SDK
        /// </summary>
        /// props Свойства контекста проверки объекта
        /// code Код настройки SDK
        /// <returns>Значение настройки или KLPAR_VALUE_DEFAULT (0x80000000) при ошибке<returns>
        public abstract unsafe int KAV_GetPropertyInt(KLAV_Properties* props, uint code);


        /// <summary>
        /// Получение целочисленного (unsigned 32-bit) значения настройки SDK
        /// </summary>  
        /// props Свойства контекста проверки объекта
        /// code Код настройки SDK
        /// <returns>Значение настройки или KLPAR_VALUE_DEFAULT (0x80000000) при ошибке<returns>
        public abstract unsafe uint KAV_GetPropertyUInt(KLAV_Properties* props, uint code);


        /// <summary>
        /// Установка целочисленного (32-bit) значения настройки SDK
        /// </summary>
        /// props Свойства контекста проверки объекта
        /// code Код настройки SDK
        /// value Значение настройки SDK
        /// <returns>0 (K_OK) в случае успеха, иначе – код ошибки<returns>
        public abstract unsafe int KAV_SetPropertyInt(KLAV_Properties* props, uint code, int value);


        /// <summary>
        /// Подготовка контекста обработки по объекту, находящемуся в буфере памяти
        /// </summary>
        /// ctx Контекст обработки объекта
        /// memory Буфер памяти с объектом
        /// size Размер буфера
        /// <returns>0 (K_OK) в случае успеха, иначе – код ошибки<returns>
        public abstract unsafe KLAV_ERR KAV_PrepareMemoryScan(kav_context* ctx, void* memory, ulong size);


        /// <summary>
        /// Подготовка контекста обработки по файлу
        /// </summary>
        /// ctx Контекст обработки объекта
        /// fileName Имя файла
        /// <returns>0 (K_OK) в случае успеха, иначе – код ошибки<returns>
        public abstract unsafe KLAV_ERR KAV_PrepareFileScan(kav_context* ctx, sbyte* fileName);


        /// <summary>
        /// Подготовка контекста обработки по объекту, представленному ввод-выводом
        /// </summary>
        /// ctx Контекст обработки объекта
        /// ioOps Указатель на структуру kav_io_ops_t
        /// arg Указатель на пользовательские данные (может быть нуль)
        /// <returns>0 (K_OK) в случае успеха, иначе – код ошибки<returns>
        public abstract unsafe KLAV_ERR KAV_PrepareIOScan(kav_context* ctx, void* ioOps, void* arg);


        /// <summary>
        /// Установка целочисленного (64-bit) значения настройки SDK
        /// </summary>
        /// props Свойства контекста проверки объекта
        /// code Код настройки SDK
        /// value Значение настройки SDK
        /// <returns>0 (K_OK) в случае успеха, иначе – код ошибки<returns>
        public abstract unsafe int KAV_SetPropertyLong(KLAV_Properties* props, uint code, long value);


        /// <summary>
        /// Получение целочисленного (64-bit) значения настройки SDK
        /// </summary>
        /// props Свойства контекста проверки объекта
        /// code Код настройки SDK
        /// <returns>Значение настройки или KLPAR_VALUE_DEFAULT (0x8000000000000000) при ошибке<returns>
        public abstract unsafe long KAV_GetPropertyLong(KLAV_Properties* props, uint code);


        /// <summary>
        /// Установка целочисленного значения настройки SDK типа KAV_TIME_T
        /// </summary>
        /// props Свойства контекста проверки объекта
        /// code Код настройки SDK
        /// value Значение настройки SDK
        /// <returns>0 (K_OK) в случае успеха, иначе – код ошибки.<returns>
        public abstract unsafe int KAV_SetPropertyTime(KLAV_Properties* props, uint code, ulong value);


        /// <summary>
        /// Получение целочисленного значения настройки SDK типа KAV_TIME_T
        /// </summary>
        /// props Свойства контекста проверки объекта
        /// code Код настройки SDK
        /// <returns>Значение настройки или KLPAR_VALUE_DEFAULT(0x8000000000000000) при ошибке.<returns>
        public abstract unsafe ulong KAV_GetPropertyTime(KLAV_Properties* props, uint code);


        /// <summary>
        /// Установка целочисленного (unsigned 64-bit) значения настройки SDK
        /// </summary>
        /// props Свойства контекста проверки объекта
        /// code Код настройки SDK
        /// value Значение настройки SDK
        /// <returns>0 (K_OK) в случае успеха, иначе – код ошибки<returns>
        public abstract unsafe int KAV_SetPropertyULong(KLAV_Properties* props, uint code, ulong value);


        /// <summary>
        /// Получение целочисленного (unsigned 64-bit) значения настройки SDK
        /// </summary>
        /// props Свойства контекста проверки объекта
        /// code Код настройки SDK
        /// <returns>Значение настройки или KLPAR_VALUE_DEFAULT (0x8000000000000000) при ошибке<returns>
        public abstract unsafe ulong KAV_GetPropertyULong(KLAV_Properties* props, uint code);


        /// <summary>
        /// Получение pointer-значения настройки SDK
        /// </summary>
        /// props Свойства контекста проверки объекта
        /// code Код настройки SDK
        /// <returns>Указатель или NULL (0) при ошибке<returns>
        public abstract unsafe void* KAV_GetPropertyPtr(KLAV_Properties* props, uint code);


        /// <summary>
        /// Получение имени объекта
        /// </summary>
        /// ctx Контекст объекта
        /// <returns>Имя объекта или "" (пустая строка) при ошибке, обработка null-ctx не производится<returns>
        public abstract unsafe sbyte* KAV_GetObjectName(void* ctx);


        /// <summary>
        /// Получение размера объекта
        /// </summary>
        /// ctx Контекст объекта
        /// size Захватываемый размер объекта
        /// <returns>0 (K_OK) в случае успеха, иначе – код ошибки<returns>
        public abstract unsafe int KAV_GetObjectSize(void* ctx, ulong* size);


        /// <summary>
        /// Включение внутренних callback-функций
        /// </summary>
        /// session Экземпляр SDK
        /// <returns>0 (K_OK) в случае успеха, иначе – код ошибки<returns>
        public abstract unsafe KLAV_ERR KAV_EnableInternalCallbacks(KAV_Session* session);


        /// <summary>
        /// Подключение (или отключения) отладочного API после инициализации
        /// </summary>
        /// eng Экземпляр SDK
        /// api Указатель на структуру kav_debug_api_t
        /// <returns>0 (K_OK) в случае успеха, иначе – код ошибки<returns>
        public abstract unsafe KLAV_ERR KAV_SetDebugAPI(KAV_Session* eng, void* api);

        /// <summary>
        /// Создание экземпляра SDK
        /// </summary>
        /// mem_ops Указатель на функцию выделения памяти
        /// mem_ops_user_arg Указатель на пользовательские данные функции выделения памяти (может быть нуль)
        /// psession Указатель на переменную для инициализированного экземпляра SDK
        ///  <returns>0 (K_OK) в случае успеха, иначе – код ошибки<returns>
        public abstract unsafe KLAV_ERR KAV_CreateSession(void* mem_ops, void* mem_ops_user_arg, KAV_Session** psession);


        /// <summary>
        /// Удаление экземпляра SDK
        /// </summary>
        /// session Экземпляр SDK
        /// <returns>0 (K_OK) в случае успеха, иначе – код ошибки<returns>
        public abstract unsafe KLAV_ERR KAV_DestroySession(KAV_Session* session);


        /// <summary>
        /// Инициализация базы
        /// </summary>
        /// session Экземпляр SDK
        /// parms Параметры инициализации
        /// <returns>0 (K_OK) в случае успеха, иначе – код ошибки<returns>
        public abstract unsafe KLAV_ERR KAV_LoadBase(KAV_Session* session, KAV_load_params* parms);


        /// <summary>
        /// Установка интерфейса движка обработки объектов
        /// </summary>
        /// session Экземпляр SDK
        /// ifc_id Идентификатор интерфейса
        /// ifc Указатель на интерфейс
        /// <returns>0 (K_OK) в случае успеха, иначе – код ошибки<returns>
        public abstract unsafe KLAV_ERR KAV_SetEngineInterface(KAV_Session* session, uint ifc_id, void* ifc);


        /// <summary>
        /// Установка callback-функции
        /// session Экземпляр SDK
        /// pfn Указатель на callback-функцию
        /// callback_user_arg Указатель на пользовательские данные для передачи в callback-функции из SDK
        /// <returns>0 (K_OK) в случае успеха, иначе – код ошибки<returns>
        public abstract unsafe KLAV_ERR KAV_SetCallbackHandler(KAV_Session* session, void* pfn, void* callback_user_arg);

        /// <summary>
        /// Установка callback-функции
        /// </summary>
        ///session Экземпляр SDK
        ///pfn Указатель на callback-функцию
        ///callback_user_arg Указатель на пользовательские данные для передачи в callback-функции из SDK
        ///<returns>0 (K_OK) в случае успеха, иначе – код ошибки
        public abstract unsafe KLAV_ERR KAV_SetEnginePreLoadCallback(KAV_Session* session, void* pfn, IntPtr callback_user_arg);


        /// <summary>
        /// Установка интерфейса временного ввода-вывода
        /// </summary>
        /// session Экземпляр SDK
        /// ops Указатель на структуру kav_io_ops_t
        /// arg Указатель на пользовательские данные. Может быть NULL.
        /// <returns>0 (K_OK) в случае успеха, иначе – код ошибки</returns>
        public abstract unsafe KLAV_ERR KAV_SetTempIO(KAV_Session* session, void* ops, void* arg);


        /// <summary>
        /// Установка callback-функции для логирования
        /// </summary>
        /// session Экземпляр SDK
        /// pfn Указатель на callback-функцию
        /// logger_user_arg Указатель на пользовательские данные для callback-функции логирования
        /// <returns> 0 (K_OK) в случае успеха, иначе – код ошибки<returns>
        public abstract unsafe KLAV_ERR KAV_SetLogger(KAV_Session* session, void* pfn, void* logger_user_arg);


        /// <summary>
        /// Получение корневого контекста объекта
        /// </summary>
        /// ctx Контекст объекта
        /// <returns>Корневой контекст или NULL<returns>
        public abstract unsafe kav_context* KAV_GetTopContext(kav_context* context);

        /// <summary>
        /// Получение прикрепленного указателя для контекста
        /// </summary>
        /// context Указатель контекста
        ///<returns>NULL, если ошибка, иначе – указатель, прикреплённый при установке KAV_SetContextData<returns>
        public abstract unsafe void* KAV_GetContextData(kav_context* context);


        /// <summary>
        /// Создание контекста объекта
        /// </summary>
        /// session Экземпляр SDK
        /// mem_ops_user_arg Указатель на пользовательские данные функции выделения памяти (может быть нуль)
        /// pctx Указатель на переменную для инициализированного контекста объекта
        /// <returns>0 (K_OK) в случае успеха, иначе – код ошибки<returns>
        public abstract unsafe KLAV_ERR KAV_CreateContext(KAV_Session* session, void* mem_ops_user_arg, kav_context** pctx);


        /// <summary>
        /// Удаление контекста объекта
        /// </summary>
        /// ctx Контекст объекта
        /// Только для контекстов, созданных с помощью KAV_CreateContext, инициализированных с помощью KAV_PrepareFileScan или KAV_PrepareMemoryScan
        /// <returns>0 (K_OK) в случае успеха, иначе – код ошибки<returns>
        public abstract unsafe KLAV_ERR KAV_DestroyContext(kav_context* ctx);


        /// <summary>
        /// Установка имени объекта
        /// </summary>
        /// ctx Контекст объекта
        /// fileName Имя объекта
        /// <returns>0 (K_OK) в случае успеха, иначе – код ошибки.<returns>
        public abstract unsafe KLAV_ERR KAV_SetObjectName(kav_context* ctx, sbyte* fileName);


        /// <summary>
        /// Обработка объекта
        /// </summary>
        /// ctx Контекст объекта
        /// settings Параметры обработки
        /// <returns>0 (K_OK) в случае успеха, иначе – код ошибки<returns>
        public abstract unsafe KLAV_ERR KAV_ProcessContext(kav_context* ctx, kav_scan_settings_t* settings);


        /// Обработка объекта с учетом дополнительного действия
        /// ctx Контекст объекта
        /// settings Параметры обработки
        /// <returns>0 (K_OK) в случае успеха, иначе – код ошибки<returns>
        public abstract unsafe KLAV_ERR KAV_ProcessContextWithAction(kav_context* ctx, kav_scan_settings_t* settings, sbyte* action);


        /// <summary>
        /// Установка указателя, связанного с контекстом
        /// context Указатель контекста
        /// usr_data Указатель на данные, связанные с контекстом
        /// <returns>0 (K_OK) в случае успеха, иначе – код ошибки<returns>
        public abstract unsafe KLAV_ERR KAV_SetContextData(kav_context* context, void* usr_data);


        /// <summary>
        /// Получение свойств контекста источника объекта и контекста временного ввода-вывода.
        /// </summary>
        /// context Указатель контекста
        /// <returns>Набор пар ключ-значение или NULL<returns>
        public abstract unsafe KLAV_Properties* KAV_GetIoProperties(kav_context* context);

        /// <summary>
        /// Получение информации о базе
        /// </summary>
        /// session Экземпляр SDK
        /// pinfo Указатель на переменную для получения результата, после использования не забыть освободить память. Подробнее см. KAV_FreeBaseInfo.
        /// <returns>0 (K_OK) в случае успеха, иначе – код ошибки<returns>
        public abstract unsafe KLAV_ERR KAV_GetBaseInfo(KAV_Session* session, kav_base_info_t* pinfo);


        /// <summary>
        /// Функция чтения данных объекта
        /// </summary>
        /// ctx Контекст объекта
        /// pos Смещение данных
        /// buf Буфер памяти, в который будет произведено чтение
        /// bufsize Размер буфера памяти
        /// read Переменная, в которую будет записано количество байтов, прочитанных из объекта
        /// <returns>0 (K_OK) в случае успеха, иначе – код ошибки<returns>
        public abstract unsafe KLAV_ERR KAV_ReadObjectData(kav_context* ctx, long pos, void* buf, uint bufsize, uint* read);


        /// <summary>
        /// Each delegate yields a pair of an optional GCHandle and a native pointer. A delegate
        /// handed to native code must stay reachable while the pointer is in use, and a GCHandle is
        /// the usual way to ensure that. The handle is nullable, so callers cannot assume one
        /// exists.
        /// </summary>
        public abstract List<(GCHandle?, nint)> CreateFunctionCallbacks(Delegate[] func, VtableInteraction type);
        /// <summary>
        /// Takes a pair returned by CreateFunctionCallbacks, with the same VtableInteraction used
        /// to create it.
        /// </summary>
        public abstract void RemoveFunctionCallback((GCHandle?, nint) cb, VtableInteraction type);
        /// <summary>
        /// T is the delegate type that describes the signature of the native function at func.
        /// Arguments are passed boxed, and the result may be null.
        /// </summary>
        public abstract object? InvokeNative<T>(VtableInteraction type, nint func, params object?[] args) where T : Delegate;
    }
