/*
 * Tdm wraps a native data-access library behind plain integer keys. Each native handle it gets
 * (environment, store, element) is stored in keys_ under an increasing int, and GetInstance_ maps
 * a key back to its handle. Open must come first. It gets the cached environment, picks a store
 * type (given by the caller, or found by asking the configuration store which plug-ins accept the
 * file extension), connects the file and returns the key of the root element. Later calls walk
 * relations, list and read properties, and read channel values through bulks. Native containers
 * become managed scalars, arrays or DateTime values parsed from the time format set on the
 * environment. Close releases every stored handle at once and allows another Open.
 */
using System;
using System.Runtime.InteropServices;

namespace TELRAVIK.USI
{
    /// <summary>
    /// The library is initialized in the constructor and cleaned up in Dispose. The finalizer does
    /// nothing, so cleanup happens only if Dispose is called.
    /// </summary>
    internal class AutoInit : IDisposable
    {
        public AutoInit()
        {
            Api.usiInit();
        }

        ~AutoInit()
        {

        }

        public virtual void Dispose()
        {
            Api.usiCleanup();
        }
    }

    /// <summary>
    /// Holds at most one open store at a time. Every handle registered through GetKey_ stays owned
    /// by keys_ and is released only by Close, so any key stays valid until then.
    /// </summary>
    internal class Tdm : IDisposable
    {
        /// <summary>
        /// Maps each public key to its native handle. Close releases every entry and then clears
        /// the map.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, System.IntPtr> keys_;
        /// <summary>
        /// Last key handed out. GetKey_ increments it before use, so the first key is 1 and 0 stays
        /// free to mean "no handle" in EnvironmentConnectFileNT_ and Open.
        /// </summary>
        private int nextKey_;
        /// <summary>
        /// Set only after a successful Open and cleared by Close. It blocks a second Open on the
        /// same instance.
        /// </summary>
        private bool alreadyOpen_;
        private uint clientId_;
        /// <summary>
        /// Key of the cached environment handle, or 0 when none has been obtained yet.
        /// </summary>
        private int environment_;

        public Tdm(uint clientId)
        {
            // Each instance initializes the library here and pairs it with usiCleanup in the
            // finalizer, not in Dispose.
            Api.usiInit();
            alreadyOpen_ = false;
            nextKey_ = 0;
            keys_ = new System.Collections.Generic.Dictionary<int, System.IntPtr>();
            clientId_ = clientId;
            environment_ = 0;
        }

        ~Tdm()
        {
            // Handles are released before usiCleanup because their release goes through the
            // library being cleaned up.
            this.Close();
            Api.usiCleanup();
        }

        public virtual void Dispose()
        {
            // Close can run more than once: afterwards keys_ is empty and alreadyOpen_ is false,
            // so the finalizer's later Close does nothing.
            this.Close();
        }

        public void Close()
        {
            // The key count is tested as well as alreadyOpen_, so handles registered during an
            // Open that threw (environment, store, root) are still released.
            if (alreadyOpen_ || 0 != keys_.Count)
            {
                foreach (System.Collections.Generic.KeyValuePair<int, System.IntPtr> k in keys_)
                {
                    Api.usiRelease(k.Value);
                }
                // Once the map is cleared, every previously issued key fails in GetInstance_.
                // environment_ is reset so the next GetEnvironment_ gets a new environment instead
                // of returning a released one.
                keys_.Clear();
                alreadyOpen_ = false;
                environment_ = 0;
            }
        }

        /// <summary>
        /// Registers a handle under a fresh key. For example, after keys 1 to 3 have been issued,
        /// this returns 4. The same handle registered twice gets two keys.
        /// </summary>
        private int GetKey_(IntPtr element)
        {
            nextKey_++;
            keys_.Add(nextKey_, element);
            return nextKey_;
        }

        /// <summary>
        /// Throws for any key never issued or already dropped by Close. Key 0 is never issued, so
        /// it always throws.
        /// </summary>
        private IntPtr GetInstance_(int key)
        {
            IntPtr element;
            if (!keys_.TryGetValue(key, out element))
            {
                throw new System.ApplicationException("Key is no longer valid!");
            }
            return element;
        }

        /// <summary>
        /// Copies size native elements of type T into a managed array. Element i is read at base +
        /// i * SizeOf(T); for example, with double, element 3 starts 24 bytes past array.
        /// </summary>
        private static void ArrayToObject_<T>(IntPtr array, uint size, ref object target)
        {
            T[] arr = new T[size];
            for (uint i = 0; i < size; i++)
            {
                // A uint times an int is computed as a long, so the byte offset is 64-bit before
                // it is added to the base address.
                arr[i] = (T)Marshal.PtrToStructure(new IntPtr(array.ToInt64() + i * Marshal.SizeOf(typeof(T))), typeof(T));
            }
            target = arr;
        }

        /// <summary>
        /// Throws when the string handle or its C string pointer is null. Otherwise it returns the
        /// begin field of the tUsiString structure read at the handle. The caller keeps ownership
        /// of the handle and frees it.
        /// </summary>
        private String StringCStrW_(IntPtr usString, ref tUsiStatus stat)
        {
            if (IntPtr.Zero == usString)
            {
                throw new System.ApplicationException("USI: 0 pointer instead of string object!");
            }
            IntPtr usStringPtr = Api.usiStringCStrW(usString, ref stat);
            if (IntPtr.Zero == usStringPtr)
            {
                throw new System.ApplicationException("USI: String has no string pointer!");
            }
            tUsiString str = (tUsiString)Marshal.PtrToStructure(usString, typeof(tUsiString));

            return str.begin;
        }

        /// <summary>
        /// The container's size decides the shape of the result: 1 gives a boxed scalar, more than
        /// 1 gives a typed array, and 0 leaves target as passed in. Unsupported types also leave
        /// target unchanged, which callers see as a plain Object. With isTimeVal, string elements
        /// are parsed by GetTime_ into DateTime values.
        /// </summary>
        private void CopyContainerToObject_(IntPtr src, bool isTimeVal, ref object target)
        {
            tUsiStatus stat = tUsiStatus.eUSI_SUCCESS;
            uint size = Api.usiContainerSize(src, ref stat);
            if (1 == size)
            {
                IntPtr scalarStr = IntPtr.Zero;
                tUsiType type = Api.usiContainerGetType(src, ref stat);
                switch (type)
                {
                    case tUsiType.eInt8Usi: target = Api.usiContainerGetScalarInt8(src, ref stat); break;
                    case tUsiType.eInt16Usi: target = Api.usiContainerGetScalarInt16(src, ref stat); break;
                    case tUsiType.eInt32Usi: target = Api.usiContainerGetScalarInt32(src, ref stat); break;
                    case tUsiType.eInt64Usi: target = Api.usiContainerGetScalarInt64(src, ref stat); break;
                    case tUsiType.eUInt8Usi: target = Api.usiContainerGetScalarUInt8(src, ref stat); break;
                    case tUsiType.eUInt16Usi: target = Api.usiContainerGetScalarUInt16(src, ref stat); break;
                    case tUsiType.eUInt32Usi: target = Api.usiContainerGetScalarUInt32(src, ref stat); break;
                    case tUsiType.eUInt64Usi: target = Api.usiContainerGetScalarUInt64(src, ref stat); break;
                    case tUsiType.eFloat32Usi: target = Api.usiContainerGetScalarFloat32(src, ref stat); break;
                    case tUsiType.eFloat64Usi: target = Api.usiContainerGetScalarFloat64(src, ref stat); break;
                    case tUsiType.eStringUsi:
                    case tUsiType.eEnumUsi:
                        // Enum values are read through the same string accessor. The string handle
                        // is freed once its text has been copied.
                        scalarStr = Api.usiContainerGetScalarString(src, ref stat);
                        if (isTimeVal)
                        {
                            target = GetTime_(StringCStrW_(scalarStr, ref stat));
                        }
                        else
                        {
                            target = StringCStrW_(scalarStr, ref stat);
                        }
                        Api.usiStringFree(scalarStr, ref stat);
                        break;
                    case tUsiType.eTimeUsi:
                        // The container is first converted to strings because only a string reader
                        // is used for time. The text follows the usiFormatStringTime layout set in
                        // GetEnvironment_, which is what GetTime_ parses.
                        Api.usiContainerChangeType(src, tUsiType.eStringUsi, ref stat);
                        IntPtr scalarTime = Api.usiContainerGetScalarString(src, ref stat);
                        target = GetTime_(StringCStrW_(scalarTime, ref stat));
                        Api.usiStringFree(scalarTime, ref stat);
                        break;
                    default:
                        // not supported
                        break;
                }
            }

            if (size > 1)
            {
                tUsiType type = Api.usiContainerGetType(src, ref stat);
                switch (type)
                {
                    // Each array accessor returns a pointer into the container, and ArrayToObject_
                    // copies all size elements into a new managed array before the container is
                    // released by the caller.
                    case tUsiType.eInt8Usi: ArrayToObject_<SByte>(Api.usiContainerGetArrayInt8(src, ref stat), size, ref target); break;
                    case tUsiType.eInt16Usi: ArrayToObject_<Int16>(Api.usiContainerGetArrayInt16(src, ref stat), size, ref target); break;
                    case tUsiType.eInt32Usi: ArrayToObject_<Int32>(Api.usiContainerGetArrayInt32(src, ref stat), size, ref target); break;
                    case tUsiType.eInt64Usi: ArrayToObject_<Int64>(Api.usiContainerGetArrayInt64(src, ref stat), size, ref target); break;
                    case tUsiType.eUInt8Usi: ArrayToObject_<Byte>(Api.usiContainerGetArrayUInt8(src, ref stat), size, ref target); break;
                    case tUsiType.eUInt16Usi: ArrayToObject_<UInt16>(Api.usiContainerGetArrayUInt16(src, ref stat), size, ref target); break;
                    case tUsiType.eUInt32Usi: ArrayToObject_<UInt32>(Api.usiContainerGetArrayUInt32(src, ref stat), size, ref target); break;
                    case tUsiType.eUInt64Usi: ArrayToObject_<UInt64>(Api.usiContainerGetArrayUInt64(src, ref stat), size, ref target); break;
                    case tUsiType.eFloat32Usi: ArrayToObject_<float>(Api.usiContainerGetArrayFloat32(src, ref stat), size, ref target); break;
                    case tUsiType.eFloat64Usi: ArrayToObject_<double>(Api.usiContainerGetArrayFloat64(src, ref stat), size, ref target); break;
                    case tUsiType.eStringUsi:
                    case tUsiType.eEnumUsi:
                        // With isTimeVal set, the result is a DateTime[]; otherwise it is a
                        // string[] of the same length.
                        if (isTimeVal)
                        {
                            System.DateTime[] arr = new System.DateTime[size];
                            for (uint i = 0; i < size; i++)
                            {
                                IntPtr strElem = Api.usiContainerGetStringByIndex(src, i, ref stat);
                                arr[i] = GetTime_(StringCStrW_(strElem, ref stat));
                            }
                            target = arr;
                        }
                        else
                        {
                            string[] arr = new string[size];
                            for (uint i = 0; i < size; i++)
                            {
                                IntPtr strElem = Api.usiContainerGetStringByIndex(src, i, ref stat);
                                arr[i] = StringCStrW_(strElem, ref stat);
                            }
                            target = arr;
                        }
                        break;
                    case tUsiType.eTimeUsi:
                        Api.usiContainerChangeType(src, tUsiType.eStringUsi, ref stat);
                        System.DateTime[] arrT = new System.DateTime[size];
                        for (uint i = 0; i < size; i++)
                        {
                            IntPtr strElem = Api.usiContainerGetStringByIndex(src, i, ref stat);
                            arrT[i] = GetTime_(StringCStrW_(strElem, ref stat));
                        }
                        target = arrT;
                        break;
                    default:
                        // not supported
                        break;
                }
            }
        }

        /// <summary>
        /// Parses the fixed-width layout YYYYMMDDhhmmssfff. A field is read only if the string
        /// reaches its end. Missing fields keep their defaults: month and day 1, the rest 0. For
        /// example, an 8-character string yields midnight of that day. A string shorter than 4
        /// characters leaves year 0, which the DateTime constructor rejects. Non-digit text makes
        /// Int32.Parse throw.
        /// </summary>
        private DateTime GetTime_(String src)
        {
            int length = src.Length;

            int year = 0;
            int month = 1;
            int day = 1;
            int hour = 0;
            int min = 0;
            int sec = 0;
            int msec = 0;

            if (length >= 4)
            {
                year = Int32.Parse(src.Substring(0, 4));
            }
            if (length >= 6)
            {
                month = Int32.Parse(src.Substring(4, 2));
            }
            if (length >= 8)
            {
                day = Int32.Parse(src.Substring(6, 2));
            }
            if (length >= 10)
            {
                hour = Int32.Parse(src.Substring(8, 2));
            }
            if (length >= 12)
            {
                min = Int32.Parse(src.Substring(10, 2));
            }
            if (length >= 14)
            {
                sec = Int32.Parse(src.Substring(12, 2));
            }
            // Milliseconds need all three digits, so a 15- or 16-character string leaves them at
            // 0.
            if (length >= 17)
            {
                msec = Int32.Parse(src.Substring(14, 3));
            }
            return new System.DateTime(year, month, day, hour, min, sec, msec);
        }

        /// <summary>
        /// Returns the cached key when there is one. Otherwise it gets an environment, registers it
        /// under a key and sets its time format. The key is cached only after the status check
        /// passes.
        /// </summary>
        private int GetEnvironment_()
        {
            if (environment_ != 0)
            {
                return environment_;
            }

            int ret = 0;
            tUsiStatus stat = tUsiStatus.eUSI_SUCCESS;
            IntPtr uri = Api.usiStringCreateW(".net Interface", ref stat);
            IntPtr env = Api.usiGetEnvironment(clientId_, uri, 0x3C00000, ref stat);
            Api.usiStringFree(uri, ref stat);

            if (IntPtr.Zero != env)
            {
                // The handle is registered before the status check, so if the exception below is
                // thrown it is still released by Close.
                ret = GetKey_(env);
                {
                    // Sets usiFormatStringTime so time values read as strings in this environment
                    // use the layout GetTime_ expects. The value travels in a temporary container
                    // that is released right after.
                    IntPtr param = Api.usiStringCreateW("YYYYMMDDhhmmssfff", ref stat);
                    IntPtr val = Api.usiCreateContainer(ref stat);
                    Api.usiContainerSetScalarString(val, param, ref stat);
                    Api.usiStringFree(param, ref stat);
                    IntPtr param2 = Api.usiStringCreateW("usiFormatStringTime", ref stat);
                    Api.usiEnvironmentSetParameter(env, param2, val, ref stat);
                    Api.usiStringFree(param2, ref stat);
                    Api.usiRelease(val);
                }
            }
            // stat is passed to every call above, so it can report a failure from the format setup
            // as well as from usiGetEnvironment.
            if (stat != tUsiStatus.eUSI_SUCCESS || IntPtr.Zero == env)
            {
                throw new System.ApplicationException("USI: Unable to get environment!");
            }

            environment_ = ret;
            return ret;
        }

        /// <summary>
        /// Connects a file with one store type and open mode, freeing the temporary library strings
        /// afterwards. It returns the new store key, or 0 when the connect returns null. It does
        /// not throw, so Open can go on to the next candidate type.
        /// </summary>
        private int EnvironmentConnectFileNT_(int environment, String filename, String storeType, tUsiOpenMode openmode, String taggedmodel)
        {
            int ret = 0;
            tUsiStatus stat = tUsiStatus.eUSI_SUCCESS;
            IntPtr env = GetInstance_(environment);
            IntPtr file = Api.usiStringCreateW(filename, ref stat);
            IntPtr stp = Api.usiStringCreateW(storeType, ref stat);
            IntPtr tgm = Api.usiStringCreateW(taggedmodel, ref stat);
            IntPtr tdmStore = Api.usiEnvironmentConnectFile(env, file, stp, (uint)openmode, tgm, IntPtr.Zero, ref stat);
            Api.usiStringFree(file, ref stat);
            Api.usiStringFree(stp, ref stat);
            Api.usiStringFree(tgm, ref stat);

            if (IntPtr.Zero != tdmStore)
            {
                ret = GetKey_(tdmStore);
            }

            return ret;
        }

        ////////////////////////////////////////////////////////////
        // plug-in
        public DataPlugin[] GetDataPlugins()
        {
            // Queries the configuration store for non-system store types with model TDM_1_0,
            // import support and any file filter extension. For each match it copies name,
            // description and the filefilters.name strings. The result has one entry per list
            // element; a null list gives an empty array.
            DataPlugin[] ret = new DataPlugin[0];
            int usiEnv = this.GetEnvironment_();
            IntPtr env = GetInstance_(usiEnv);

            tUsiStatus stat = tUsiStatus.eUSI_SUCCESS;
            IntPtr storeName = Api.usiStringCreateW("ni.usi.config.datastore", ref stat);
            IntPtr store = Api.usiEnvironmentConnectStoreName(env, storeName, IntPtr.Zero, ref stat);
            Api.usiStringFree(storeName, ref stat);
            // The environment stays cached and registered even when the config store cannot be
            // opened.
            if (stat != tUsiStatus.eUSI_SUCCESS || IntPtr.Zero == store)
            {
                throw new System.ApplicationException("Usi: Unable to open config!");
            }

            IntPtr query = Api.usiStringCreateW("/##data_store_manager.storetypes(system=0 model='TDM_1_0' importsupported=1 filefilters.extension='*')", ref stat);
            IntPtr list = Api.usiNodeGetInstList(store, query, ref stat);
            Api.usiStringFree(query, ref stat);
            if (IntPtr.Zero != list)
            {
                uint size = Api.usiInstListSize(list, ref stat);
                Array.Resize<DataPlugin>(ref ret, (int)size);
                for (uint i = 0; i < size; i++)
                {
                    IntPtr usiElem = Api.usiInstListGetAt(list, i, ref stat);
                    // An element whose handle is null keeps the default entry in ret; only
                    // extensions is set for non-null ones.
                    if (IntPtr.Zero != usiElem)
                    {
                        IntPtr prop = Api.usiStringCreateW("name", ref stat);
                        IntPtr val = Api.usiNodeGetScalarString(usiElem, prop, ref stat);
                        Api.usiStringFree(prop, ref stat);
                        if (IntPtr.Zero != val)
                        {
                            ret[i].name = this.StringCStrW_(val, ref stat);
                            Api.usiStringFree(val, ref stat);
                        }
                        prop = Api.usiStringCreateW("description", ref stat);
                        val = Api.usiNodeGetScalarString(usiElem, prop, ref stat);
                        Api.usiStringFree(prop, ref stat);
                        if (IntPtr.Zero != val)
                        {
                            ret[i].description = this.StringCStrW_(val, ref stat);
                            Api.usiStringFree(val, ref stat);
                        }
                        ret[i].extensions = new System.Collections.Generic.List<string>();
                        prop = Api.usiStringCreateW("filefilters.name", ref stat);
                        // filefilters.name is read as a whole container because one store type can
                        // carry several filters. Each element is appended to extensions.
                        val = Api.usiNodeGetValue(usiElem, prop, ref stat);
                        Api.usiStringFree(prop, ref stat);
                        if (IntPtr.Zero != val)
                        {
                            uint extended_size = Api.usiContainerSize(val, ref stat);
                            for (uint ext = 0; ext < extended_size; ext++)
                            {
                                IntPtr valElem = Api.usiContainerGetStringByIndex(val, ext, ref stat);
                                ret[i].extensions.Add(this.StringCStrW_(valElem, ref stat));
                            }
                            Api.usiRelease(val);
                        }
                        // The element, list and store handles here are released directly, not
                        // registered in keys_, so none of them outlives this call.
                        Api.usiRelease(usiElem);
                    }
                }
                Api.usiRelease(list);
            }
            Api.usiRelease(store);

            return ret;
        }

        /// <summary>
        /// Path.GetExtension keeps the dot, so "data.abc" gives ".abc", which is trimmed to "abc".
        /// A file with no extension returns an empty array without opening the config store.
        /// </summary>
        private String[] GetPluginTypes_(String filename)
        {
            String[] ret = new String[0];

            String extension = System.IO.Path.GetExtension(filename);
            if (0 < extension.Length && '.' == extension[0])
            {
                extension = extension.Substring(1);
            }
            if (0 == extension.Length)
            {
                return ret;
            }

            int usiEnv = GetEnvironment_();
            IntPtr env = GetInstance_(usiEnv);

            tUsiStatus stat = tUsiStatus.eUSI_SUCCESS;
            IntPtr storeName = Api.usiStringCreateW("ni.usi.config.datastore", ref stat);
            IntPtr config = Api.usiEnvironmentConnectStoreName(env, storeName, IntPtr.Zero, ref stat);
            Api.usiStringFree(storeName, ref stat);
            if (stat != tUsiStatus.eUSI_SUCCESS || IntPtr.Zero == config)
            {
                throw new System.ApplicationException("Usi: Unable to open config!");
            }

            // The extension is inserted into the query text as is. The query returns the matching
            // store type names as one container.
            String query_ = "/##data_store_manager.storetypes(system=0 model='TDM_1_0' importsupported=1 filefilters.extension@='" + extension + "').name";
            IntPtr query = Api.usiStringCreateW(query_, ref stat);
            IntPtr list = Api.usiNodeGetValue(config, query, ref stat);
            Api.usiStringFree(query, ref stat);
            if (IntPtr.Zero != list)
            {
                uint size = Api.usiContainerSize(list, ref stat);
                if (0 < size)
                {
                    Array.Resize<String>(ref ret, (int)size);
                    // Names keep the order of the container, and Open tries them in this order.
                    for (uint i = 0; i < size; i++)
                    {
                        IntPtr usiElem = Api.usiContainerGetStringByIndex(list, i, ref stat);
                        ret[i] = this.StringCStrW_(usiElem, ref stat);
                    }
                }
                Api.usiRelease(list);
            }
            Api.usiRelease(config);

            return ret;
        }

        /// <summary>
        /// Gets the environment first, then tries each candidate store type in order and stops at
        /// the first nonzero key. The store key stays in keys_, and the root element's key is
        /// returned. alreadyOpen_ is set only after the root lookup succeeds; if it throws, Close
        /// still releases the store key.
        /// </summary>
        public int Open(String filename, tUsiOpenMode openmode)
        {
            if (alreadyOpen_)
            {
                throw new System.ApplicationException("Usi: Already opened!");
            }

            int usiEnv = GetEnvironment_();
            String[] types = GetPluginTypes_(filename);
            if (types.Length == 0)
            {                    
                throw new System.ApplicationException("Usi: No plugin registered for file extension!");
            }

            int key = 0;
            foreach (String type in types)
            {
                key = EnvironmentConnectFileNT_(usiEnv, filename, type, openmode, "");
                if (0 != key)
                {
                    break;
                }
            }
            if (0 == key)
            {
                throw new System.ApplicationException("Usi: Unable to open store!");
            }

            int root = this.ElementGetRelation_(key, "/##tdm_root");
            alreadyOpen_ = true;
            return root;
        }

        /// <summary>
        /// Same sequence as the other overload, but it connects only the given store type, with no
        /// extension lookup.
        /// </summary>
        public int Open(String filename, String storeType, tUsiOpenMode openmode)
        {
            if (alreadyOpen_)
            {
                throw new System.ApplicationException("Already opened!");
            }

            int usiEnv = GetEnvironment_();
            int key = EnvironmentConnectFileNT_(usiEnv, filename, storeType, openmode, "");
            if (0 == key)
            {
                throw new System.ApplicationException("Usi: Unable to open store!");
            }

            int root = this.ElementGetRelation_(key, "/##tdm_root");
            alreadyOpen_ = true;
            return root;
        }

        /// <summary>
        /// Resolves one related instance by a path such as "/##tdm_root". The handle is registered
        /// before the status check, so it is tracked even when this method throws.
        /// </summary>
        private int ElementGetRelation_(int node, String path)
        {
            int res = 0;
            tUsiStatus stat = tUsiStatus.eUSI_SUCCESS;
            IntPtr element = GetInstance_(node);
            IntPtr query = Api.usiStringCreateW(path, ref stat);
            IntPtr rel = Api.usiNodeGetInstance(element, query, ref stat);
            Api.usiStringFree(query, ref stat);
            if (IntPtr.Zero != rel)
            {
                res = GetKey_(rel);
            }

            if (tUsiStatus.eUSI_SUCCESS != stat || IntPtr.Zero == rel)
            {
                throw new System.ApplicationException("Usi: Unable to get related element!");
            }

            return res;
        }

        /// <summary>
        /// Registers each instance in the returned list under its own key and releases the list
        /// itself. For example, a list of 3 after key 10 yields keys 11, 12 and 13.
        /// </summary>
        public int[] ElementGetRelations(int element, String path)
        {
            int[] ret = new int[0];
            tUsiStatus stat = tUsiStatus.eUSI_SUCCESS;
            IntPtr element_ = GetInstance_(element);
            IntPtr query = Api.usiStringCreateW(path, ref stat);
            IntPtr rel = Api.usiNodeGetInstList(element_, query, ref stat);
            Api.usiStringFree(query, ref stat);
            if (tUsiStatus.eUSI_SUCCESS != stat || IntPtr.Zero == rel)
            {
                throw new System.ApplicationException("Usi: Unable to get related elements!");
            }

            uint size = Api.usiInstListSize(rel, ref stat);
            if (size > 0)
            {
                Array.Resize<int>(ref ret, (int)size);
            }
            // The status is reset so that only a failure reported by usiInstListGetAt stops the
            // loop. If the loop stops at index i, keys already issued for earlier elements stay
            // registered and the method throws.
            stat = tUsiStatus.eUSI_SUCCESS;
            for (uint i = 0; i < size; i++)
            {
                IntPtr relElem = Api.usiInstListGetAt(rel, i, ref stat);
                if (stat != tUsiStatus.eUSI_SUCCESS)
                {
                    break;
                }
                ret[i] = GetKey_(relElem);
            }
            Api.usiRelease(rel);

            if (stat != tUsiStatus.eUSI_SUCCESS)
            {
                throw new System.ApplicationException("Usi: unable to get instances from list!");
            }

            return ret;
        }

        /// <summary>
        /// Base properties are the attributes of the element's entity in the store model, skipping
        /// instance-typed ones; custom properties are attributes set on the instance itself. Base
        /// names come first, then custom names. With both flags false the result is empty.
        /// </summary>
        public String[] ElementGetPropertyNames(int element, bool baseProperties, bool customProperties)
        {
            System.Collections.Generic.List<String> props = new System.Collections.Generic.List<String>();
            tUsiStatus stat = tUsiStatus.eUSI_SUCCESS;
            IntPtr element_ = GetInstance_(element);

            if (baseProperties)
            {
                // The store and model handles are released as soon as the next handle has been
                // derived from them. The entity is released after the loop.
                IntPtr store = Api.usiInstanceGetStore(element_, ref stat);
                IntPtr model = Api.usiStoreGetModel(store, ref stat);
                Api.usiRelease(store);
                IntPtr entity = Api.usiModelGetEntityOfInstance(model, element_, ref stat);
                Api.usiRelease(model);
                IntPtr attrList = Api.usiEntityListAttributes(entity, ref stat);
                uint attrs = Api.usiContainerSize(attrList, ref stat);
                for (uint i = 0; i < attrs; i++)
                {
                    IntPtr attrElem = Api.usiContainerGetStringByIndex(attrList, i, ref stat);
                    tUsiType usiType = Api.usiEntityGetAttributeType(entity, attrElem, ref stat);
                    if (tUsiType.eInstanceUsi != usiType)
                    {
                        // skip instance attributes
                        props.Add(StringCStrW_(attrElem, ref stat));
                    }
                }
                Api.usiRelease(entity);
                Api.usiRelease(attrList);
            }

            if (customProperties)
            {
                IntPtr attrList = Api.usiInstanceGetInstanceAttributes(element_, ref stat);
                uint attrs = Api.usiContainerSize(attrList, ref stat);
                for (uint i = 0; i < attrs; i++)
                {
                    IntPtr attrElem = Api.usiContainerGetStringByIndex(attrList, i, ref stat);
                    props.Add(StringCStrW_(attrElem, ref stat));
                }
                Api.usiRelease(attrList);
            }

            String[] ret = new String[props.Count];
            props.CopyTo(ret);
            return ret;
        }

        /// <summary>
        /// Returns a plain new Object() when the property is missing, has no values or has an
        /// unsupported type. Callers detect this case with GetType() == typeof(Object).
        /// </summary>
        public Object ElementGetPropertyValue(int element, String propertyName)
        {
            Object val = new Object();
            tUsiStatus stat = tUsiStatus.eUSI_SUCCESS;
            IntPtr element_ = GetInstance_(element);

            IntPtr name = Api.usiStringCreateW(propertyName, ref stat);
            tUsiStatus bulkStat = tUsiStatus.eUSI_SUCCESS;
            IntPtr bulk = Api.usiInstanceGetBulk(element_, name, ref bulkStat);
            Api.usiStringFree(name, ref stat);

            if (IntPtr.Zero != bulk)
            {
                uint size = Api.usiBulkSize(bulk, ref stat);
                if (0 < size)
                {
                    bool isTimeVal = false;
                    if (tUsiType.eTimeUsi == Api.usiBulkGetType(bulk, ref stat))
                    {
                        // no direct time accessor function -> use string
                        Api.usiBulkSetRetrievalType(bulk, tUsiType.eStringUsi, ref stat);
                        // The bulk's retrieval type was switched to string above, so
                        // CopyContainerToObject_ takes its string path and isTimeVal turns the
                        // text into DateTime values.
                        isTimeVal = true;
                    }

                    IntPtr cont = Api.usiBulkGetValues(bulk, ref stat);
                    if (IntPtr.Zero != cont)
                    {
                        CopyContainerToObject_(cont, isTimeVal, ref val);
                        Api.usiRelease(cont);
                    }
                }
                Api.usiRelease(bulk);
            }
            return val;
        }

        /// <summary>
        /// A property counts as present exactly when a bulk can be obtained for it. That bulk is
        /// released at once.
        /// </summary>
        public bool ElementDoesPropertyExist(int element, String propertyName)
        {
            tUsiStatus stat = tUsiStatus.eUSI_SUCCESS;
            IntPtr element_ = GetInstance_(element);

            IntPtr name = Api.usiStringCreateW(propertyName, ref stat);
            IntPtr bulk = Api.usiInstanceGetBulk(element_, name, ref stat);
            Api.usiStringFree(name, ref stat);

            if (IntPtr.Zero == bulk)
            {
                return false;
            }

            Api.usiRelease(bulk);
            return true;
        }

        /// <summary>
        /// Goes from the channel to its "group" relation, then to the group's channel matrix, then
        /// to the channel's bulk. Only a missing group throws. A missing matrix or bulk returns
        /// eNoTypeUsi and 0 without an error.
        /// </summary>
        public void ChannelGetTypeAndSize(int channel, out tUsiType type, out UInt64 size)
        {
            type = tUsiType.eNoTypeUsi;
            size = 0;
            tUsiStatus stat = tUsiStatus.eUSI_SUCCESS;
            IntPtr chn = GetInstance_(channel);
            IntPtr groupAttr = Api.usiStringCreateW("group", ref stat);
            IntPtr grp = Api.usiNodeGetInstance(chn, groupAttr, ref stat);
            Api.usiStringFree(groupAttr, ref stat);
            if (IntPtr.Zero == grp)
            {
                throw new System.ApplicationException("USI: unable to get group!");
            }

            IntPtr mat = Api.usiInstanceGetTypedMatrix(grp, 2 /*eChannelMatrixUsi*/, ref stat);
            if (IntPtr.Zero != mat)
            {
                IntPtr bulk = Api.usiMatrixGetBulk(mat, chn, ref stat);
                if (IntPtr.Zero != bulk)
                {
                    type = Api.usiBulkGetType(bulk, ref stat);
                    size = Api.usiBulkSize64(bulk, ref stat);
                    Api.usiRelease(bulk);
                }
                Api.usiRelease(mat);
            }
            Api.usiRelease(grp);
        }

        /// <summary>
        /// Uses the same group, matrix and bulk path as ChannelGetTypeAndSize and hands skip and
        /// count to usiBulkGetValuesSubset. Unlike ElementGetPropertyValue, time containers are
        /// converted to strings after the read rather than by setting the bulk's retrieval type.
        /// </summary>
        public Object ChannelGetValues(int channel, UInt64 skip, UInt64 count)
        {
            Object val = new Object();
            tUsiStatus stat = tUsiStatus.eUSI_SUCCESS;
            tUsiStatus bulk_stat = tUsiStatus.eUSI_SUCCESS;
            IntPtr chn = GetInstance_(channel);
            IntPtr groupAttr = Api.usiStringCreateW("group", ref stat);
            IntPtr grp = Api.usiNodeGetInstance(chn, groupAttr, ref stat);
            Api.usiStringFree(groupAttr, ref stat);
            if (IntPtr.Zero == grp)
            {
                throw new System.ApplicationException("unable to get group!");
            }

            IntPtr mat = Api.usiInstanceGetTypedMatrix(grp, 2 /*eChannelMatrixUsi*/, ref stat);
            if (IntPtr.Zero != mat)
            {
                IntPtr bulk = Api.usiMatrixGetBulk(mat, chn, ref stat);
                if (IntPtr.Zero != bulk)
                {
                    bool isTimeVal = false;
                    if (tUsiType.eTimeUsi == Api.usiBulkGetType(bulk, ref stat))
                    {
                        // no direct time accessor function -> use string
                        isTimeVal = true;
                    }
                    IntPtr cont = Api.usiBulkGetValuesSubset(bulk, skip, count, ref bulk_stat);
                    if (IntPtr.Zero != cont)
                    {
                        if (isTimeVal)
                        {
                            Api.usiContainerChangeType(cont, tUsiType.eStringUsi, ref stat);
                        }
                        CopyContainerToObject_(cont, isTimeVal, ref val);
                        Api.usiRelease(cont);
                    }
                    Api.usiRelease(bulk);
                }
                Api.usiRelease(mat);
            }
            Api.usiRelease(grp);

            // Only the status of the subset read causes an error. It is checked after every handle
            // has been released.
            if (bulk_stat != tUsiStatus.eUSI_SUCCESS)
            {
                throw new System.ApplicationException("Usi: Error occured on retrieving values!");
            }

            return val;
        }

        /// <summary>
        /// T only sets the type of the default; the result is still a boxed object, and the
        /// caller's cast must match the stored type.
        /// </summary>
        private Object ElementGetPropertyValueIfExists_<T>(int element, String propertyName, T defaultValue)
        {
            Object obj = ElementGetPropertyValue(element, propertyName);
            // an empty string is default object
            if (null == obj || obj.GetType() == typeof(Object))
            {
                obj = defaultValue;
            }
            return obj;
        }

        public bool ChannelGetWaveFormProperties(int channel,
            out int wf_samples,
            out double wf_increment,
            out double wf_start_offset,
            out String wf_xname,
            out String wf_xunit_string,
            out String wf_time_pref,
            out object wf_start_time)
        {
            // Every out parameter gets its default first, so all of them are set even on the false
            // return.
            wf_samples = 0;
            wf_increment = System.Double.NaN;
            wf_start_offset = System.Double.NaN;
            wf_xname = "NoName";
            wf_xunit_string = "";
            wf_time_pref = "relative";
            wf_start_time = new System.DateTime(1904, 1, 1);

            // The presence of wf_samples alone decides the return value; every other property
            // falls back to its default on its own.
            if (!ElementDoesPropertyExist(channel, "wf_samples"))
            {
                return false;
            }

            // The unboxing casts need the stored type to match exactly. For example, a wf_samples
            // stored as Int64 or holding several values makes the cast to int throw
            // InvalidCastException.
            wf_samples = (int)ElementGetPropertyValueIfExists_<int>(channel, "wf_samples", 0);
            wf_increment = (double)ElementGetPropertyValueIfExists_<double>(channel, "wf_increment", System.Double.NaN);
            wf_start_offset = (double)ElementGetPropertyValueIfExists_<double>(channel, "wf_start_offset", System.Double.NaN);
            wf_xname = (String)ElementGetPropertyValueIfExists_<String>(channel, "wf_xname", "NoName");
            wf_xunit_string = (String)ElementGetPropertyValueIfExists_<String>(channel, "wf_xunit_string", "");
            wf_time_pref = (String)ElementGetPropertyValueIfExists_<String>(channel, "wf_time_pref", "relative");
            wf_start_time = ElementGetPropertyValueIfExists_<object>(channel, "wf_start_time", new System.DateTime(1904, 1, 1));

            return true;
        }
    }
}
