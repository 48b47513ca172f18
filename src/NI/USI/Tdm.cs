/*
 * Wraps the USI C interface so callers can open a measurement file through a registered store
 * plugin, then walk its nodes, properties and channel values by small integer keys instead of raw
 * pointers. Each native pointer handed to a caller is stored in keys_ under a fresh key and looked
 * up again through GetInstance_, so a key is valid only until Close releases every pointer at
 * once. An environment is created lazily by GetEnvironment_ and cached as a key, and Open must
 * succeed before the element and channel methods have a node key to start from; only one file may
 * be open per instance at a time. Values come back through CopyContainerToObject_ as boxed
 * scalars, typed arrays, strings or DateTime values, with time data read as strings in the format
 * the environment is configured for and parsed by GetTime_. When nothing can be read, value
 * getters return a bare Object, which callers recognize by its exact type.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NI.USI
{    
    /// <summary>
    /// Helper Class: Uses usi interface to read tdm
    /// </summary>
    class Tdm : IDisposable
    {
        /// <summary>
        /// Maps keys to naked USI pointers
        /// </summary>
        private Dictionary<int, IntPtr> keys_;

        /// <summary>
        /// Just counting keys
        /// </summary>
        private int nextKey_;
        
        /// <summary>
        /// Tells if currently a file is open.
        /// </summary>
        private bool alreadyOpen_;

        /// <summary>
        /// Used when we need to call usiCreateEnvironment
        /// </summary>
        private uint clientId_;

        /// <summary>
        /// Stores the environemnt via key (instead of pointer)
        /// </summary>
        private int environment_;

        /// <summary>
        /// Constructor: Only calls usiInit to avoid the Dispose() in the autoInit
        /// </summary>
        public Tdm(uint clientId)
        {
            // Each instance initializes the USI library itself; the matching usiCleanup runs only
            // in the finalizer, not in Dispose.
            Api.usiInit();
            alreadyOpen_ = false;
            // Keys are pre-incremented in GetKey_, so the first key is 1 and 0 is free to mean no
            // key for environment_ and for a store that failed to connect.
            nextKey_ = 0;
            keys_    = new Dictionary<int, IntPtr>();
            clientId_ = clientId;
            // 0 means no environment yet; GetEnvironment_ fills it on first use.
            environment_ = 0;
        }

        /// <summary>
        /// Destructor: Just in case the user never closed and was not aware of 
        /// that the tdm plugin will be kept open in this mode.
        /// </summary>
        ~Tdm()
        {
            // Releases any native pointers still held before the library cleanup that balances the
            // constructor's usiInit.
            Close();
            Api.usiCleanup();
        }

        /// <summary>
        /// Disposes all usi-pointers used by this instance.
        /// </summary>
        public virtual void Dispose()
        {
            // Releases the open file's pointers and the environment but leaves the library
            // initialized, so the same instance can open another file afterwards.
            Close();
        }

        /// <summary>
        /// Close the current opened file and releases all usi-pointers belonging to this file.
        /// </summary>
        public void Close()
        {
            // Every key handed out, including the environment, is released and cleared here, even
            // without a successful open (an open file always holds keys), so keys from before a
            // Close are invalid afterwards.
            if (0 != keys_.Count)
            {
                foreach(KeyValuePair<int, IntPtr> pair in keys_) 
                {
                    Api.usiRelease(pair.Value);
                }
                // nextKey_ is not reset, so later keys never reuse an old number and a stale key
                // fails in GetInstance_ instead of reaching a new pointer.
                keys_.Clear();
                // The environment was released with the other keys; the next GetEnvironment_
                // creates a new one.
                environment_ = 0;
                // Allows the next Open call to proceed.
                alreadyOpen_ = false;
            }
        }

        /// <summary>
        /// Stores a new usi-pointer
        /// </summary>
        private int GetKey_(IntPtr element)
        {
            // Example: after keys 1 to 3 were issued, the next pointer is stored under 4; the
            // counter only grows, even across Close.
            nextKey_++;
            keys_.Add(nextKey_, element);
            return nextKey_;
        }
        
        /// <summary>
        /// Gets a usi-pointer via stored key
        /// </summary>
        private IntPtr GetInstance_(int key)
        {
            IntPtr _ret;
            if (!keys_.TryGetValue(key, out _ret))
            {
               // A key from before the last Close, or one never issued such as 0, ends here.
               throw new System.ApplicationException("Key is no longer valid!");
            }
            return _ret;
        }

        /// <summary>
        /// Helper Function: Parses a c-array and converts it into an object
        /// </summary>
        private static void ArrayToObject_<T>(System.IntPtr array, uint size, ref object target)
        {
           T[] values = new T[0];
           // Builds a managed array with one slot per native element, sized by the container count
           // passed in.
           Array.Resize<T>(ref values, (int)size);

           for (uint i = 0; i < size; ++i)
           {
             // Elements are read at a fixed stride of the marshaled size of T; for double, element
             // 3 lies 3 * 8 = 24 bytes past the start of the buffer.
             IntPtr element = new System.IntPtr(array.ToInt64() + i * System.Runtime.InteropServices.Marshal.SizeOf(typeof(T)));
             values[i] = (T)System.Runtime.InteropServices.Marshal.PtrToStructure(element, typeof(T));
           }
           // The typed array is boxed into target, so callers receive for example a double[] typed
           // as object.
           target = values;
        }
       
        /// <summary>
        /// Helper Function: Parses a usi string and converts it into a c# string
        /// </summary>
        private string StringCStrW_(IntPtr usString, ref tUsiStatus stat)
        {
          // A missing USI string object is an error here rather than an empty result.
          if (IntPtr.Zero == usString) 
            throw new System.ApplicationException("USI: 0 pointer instead of string object!");

          // Only a zero result from usiStringCStrW counts as failure; the text itself is taken
          // from the tUsiString structure at usString below.
          IntPtr usCStrStr = Api.usiStringCStrW(usString, ref stat);
          if (IntPtr.Zero == usCStrStr)
            throw new System.ApplicationException("USI: String has no string pointer!");
          
          // Marshals the native string object into tUsiString and returns its begin field as the
          // managed string.
          tUsiString AsStruct = (tUsiString)Marshal.PtrToStructure(usString, typeof(tUsiString));
          return AsStruct.begin;
        }

        /// <summary>
        /// Helper Function: Parses a usi container and converts it into an object
        /// </summary>
        private void CopyContainerToObject_(IntPtr src, bool isTimeVal, ref object target)
        {
          // Containers of size 0 match neither branch below, so target keeps whatever the caller
          // passed in, which in this class is the bare Object sentinel.
          tUsiStatus status = tUsiStatus.eUSI_SUCCESS;
          /* Get the "length" of the container */
          System.UInt32 size = Api.usiContainerSize(src, ref status);

          // A single element comes back as a boxed scalar: one Float64 value becomes a double, not
          // a one-element array.
          if (1 == size)
          {
            /* If size == 1 retrieve value AS SINGLE VALUE, not as array. */
            IntPtr ptrs;
            tUsiType type = Api.usiContainerGetType(src, ref status);
            switch (type)
            {
              case tUsiType.eInt8Usi:
                target = Api.usiContainerGetScalarInt8(src, ref status);
                break;
              case tUsiType.eInt16Usi:
                target = Api.usiContainerGetScalarInt16(src, ref status);
                break;
              case tUsiType.eInt32Usi:
                target = Api.usiContainerGetScalarInt32(src, ref status);
                break;
              case tUsiType.eInt64Usi:
                target = Api.usiContainerGetScalarInt64(src, ref status);
                break;
              case tUsiType.eUInt8Usi:
                target = Api.usiContainerGetScalarUInt8(src, ref status);
                break;
              case tUsiType.eUInt16Usi:
                target = Api.usiContainerGetScalarUInt16(src, ref status);
                break;
              case tUsiType.eUInt32Usi:
                target = Api.usiContainerGetScalarUInt32(src, ref status);
                break;
              case tUsiType.eUInt64Usi:
                target = Api.usiContainerGetScalarUInt64(src, ref status);
                break;
              case tUsiType.eFloat32Usi:
                target = Api.usiContainerGetScalarFloat32(src, ref status);
                break;
              case tUsiType.eFloat64Usi:
                target = Api.usiContainerGetScalarFloat64(src, ref status);
                break;
              // Strings and byte streams share one path; with isTimeVal set the text is parsed
              // into a DateTime instead of being returned as a string.
              case tUsiType.eStringUsi:
              case tUsiType.eByteStreamUsi:
                ptrs = Api.usiContainerGetScalarString(src, ref status);
                if (isTimeVal) 
                {
                  target = GetTime_(StringCStrW_(ptrs, ref status));
                }
                else
                {
                  target = StringCStrW_(ptrs, ref status);
                }
                // The scalar string was obtained for this call and is freed once its text has been
                // copied into a managed string.
                Api.usiStringFree(ptrs, ref status);
                break;
              case tUsiType.eTimeUsi:
                // Time values are converted to strings inside the container first, so they arrive
                // in the environment's YYYYMMDDhhmmssfff layout that GetTime_ slices apart.
                Api.usiContainerChangeType(src, tUsiType.eStringUsi, ref status);
                ptrs = Api.usiContainerGetScalarString(src, ref status);
                target = GetTime_(StringCStrW_(ptrs, ref status));
                Api.usiStringFree(ptrs, ref status);
                break;
              // Any other type leaves target unchanged, so the caller still sees its sentinel.
              default:
                break;
            }
          }

          // Two or more elements come back as a typed managed array of the matching C# type.
          if (size > 1)
          {
            /* If size > 1 retrieve value AS ARRAY. */
            tUsiType type = Api.usiContainerGetType(src, ref status);
            switch (type)
            {
              case tUsiType.eInt8Usi:
                // Numeric arrays are copied element by element from the container's native buffer
                // by ArrayToObject_, using the container size as element count.
                ArrayToObject_<sbyte>(Api.usiContainerGetArrayInt8(src, ref status), size, ref target);
                break;
              case tUsiType.eInt16Usi:
                ArrayToObject_<short>(Api.usiContainerGetArrayInt16(src, ref status), size, ref target);
                break;
              case tUsiType.eInt32Usi:
                ArrayToObject_<int>(Api.usiContainerGetArrayInt32(src, ref status), size, ref target);
                break;
              case tUsiType.eInt64Usi:
                ArrayToObject_<long>(Api.usiContainerGetArrayInt64(src, ref status), size, ref target);
                break;
              case tUsiType.eUInt8Usi:
                ArrayToObject_<byte>(Api.usiContainerGetArrayUInt8(src, ref status), size, ref target);
                break;
              case tUsiType.eUInt16Usi:
                ArrayToObject_<ushort>(Api.usiContainerGetArrayUInt16(src, ref status), size, ref target);
                break;
              case tUsiType.eUInt32Usi:
                ArrayToObject_<uint>(Api.usiContainerGetArrayUInt32(src, ref status), size, ref target);
                break;
              case tUsiType.eUInt64Usi:
                ArrayToObject_<ulong>(Api.usiContainerGetArrayUInt64(src, ref status), size, ref target);
                break;
              case tUsiType.eFloat32Usi:
                ArrayToObject_<float>(Api.usiContainerGetArrayFloat32(src, ref status), size, ref target);
                break;
              case tUsiType.eFloat64Usi:
                ArrayToObject_<double>(Api.usiContainerGetArrayFloat64(src, ref status), size, ref target);
                break;
              case tUsiType.eStringUsi:
              case tUsiType.eByteStreamUsi:
                // isTimeVal is set by callers that switched a time bulk to string retrieval, so
                // these strings may be timestamps to parse.
                if (!isTimeVal)
                {
                  string[] strings = new string[0];
                  Array.Resize<string>(ref strings, (int)size);
                  for (uint i = 0; i < size; ++i)
                  {
                    // Each string element is fetched by index and converted, giving a string[] of
                    // exactly size entries.
                    IntPtr element = Api.usiContainerGetStringByIndex(src, i, ref status);
                    strings[i] = StringCStrW_(element, ref status);
                  }
                  target = strings;
                }
                else
                {
                  DateTime[] times = new DateTime[0];
                  Array.Resize<DateTime>(ref times, (int)size);
                  for (uint i = 0; i < size; ++i)
                  {
                    IntPtr element = Api.usiContainerGetStringByIndex(src, i, ref status);
                    // Each timestamp string is parsed, giving a DateTime[] of exactly size
                    // entries.
                    times[i] = GetTime_(StringCStrW_(element, ref status));
                  }
                  target = times;
                }
                break;
              case tUsiType.eTimeUsi:
                {
                  // As in the scalar case, the container is switched to strings before reading,
                  // since timestamps are parsed from text.
                  Api.usiContainerChangeType(src, tUsiType.eStringUsi, ref status);
                  DateTime[] times = new DateTime[0];
                  Array.Resize<DateTime>(ref times, (int)size);
                  for (uint i = 0; i < size; ++i)
                  {
                    IntPtr element = Api.usiContainerGetStringByIndex(src, i, ref status);
                    times[i] = GetTime_(StringCStrW_(element, ref status));
                  }
                  target = times;
                }
                break;
                
              // Unhandled types leave target unchanged.
              default:
                break;
            }
          }
        }
        
        /// <summary>
        /// Helper Function: Parses a c# string into .net DateTime
        /// yyyyMMddHHmmssfff <-> yyyyMMddHHmmssfff
        /// </summary>
        private DateTime GetTime_(string src)
        {
          // Fields are read from fixed positions, and any trailing fields missing from a short
          // input keep their defaults.
          int length = src.Length;
          // Defaults give January 1 at midnight of the parsed year when the input stops early.
          int year   = 0;
          int month  = 1;
          int day    = 1;
          int hour   = 0;
          int min    = 0;
          int sec    = 0;
          int msec   = 0;
          
          // Example: an 8-character input sets year, month and day only; a 12-character one adds
          // hour and minute, while seconds and milliseconds stay 0.
          if (length >= 4)
            year = int.Parse(src.Substring(0, 4));
          if (length >= 6)
            month = int.Parse(src.Substring(4, 2));
          if (length >= 8)
            day = int.Parse(src.Substring(6, 2));
          if (length >= 10)
            hour = int.Parse(src.Substring(8, 2));
          if (length >= 12)
            min = int.Parse(src.Substring(10, 2));
          if (length >= 14)
            sec = int.Parse(src.Substring(12, 2));
          // Milliseconds need all 17 characters; a 15- or 16-character input keeps msec at 0.
          if (length >= 17)            
            msec = int.Parse(src.Substring(14, 3));

          // An empty or shorter-than-4 input leaves year 0, which the DateTime constructor rejects
          // with ArgumentOutOfRangeException; non-digit text throws FormatException from int.Parse
          // earlier.
          return new System.DateTime(year, month, day, hour, min, sec, msec);
        }

        /// <summary>
        /// Helper Function: Used to reuse already obatined env-pointer
        /// </summary>
        private int GetEnvironment_()
        {
          // The cached key is reused until Close releases the environment and resets environment_
          // to 0.
          if (0 != environment_)
          {
            return environment_;
          }
          
          int key = 0;
          tUsiStatus status = tUsiStatus.eUSI_SUCCESS;
          // A type string is created for the environment request and freed immediately after it.
          IntPtr ptrType = Api.usiStringCreateW(".net Interface", ref status);
          IntPtr ptrEnv = Api.usiGetEnvironment(clientId_, ptrType, 79691776u, ref status);
          Api.usiStringFree(ptrType, ref status);
          if (IntPtr.Zero != ptrEnv)
          {
            // The environment pointer is keyed before configuration, so Close releases it even if
            // a later step throws.
            key = GetKey_(ptrEnv);
            // Sets the environment's string format for time values to YYYYMMDDhhmmssfff, the same
            // field layout GetTime_ expects.
            IntPtr strTimeFormat = Api.usiStringCreateW("YYYYMMDDhhmmssfff", ref status);
            IntPtr timestampFormat = Api.usiCreateContainer(ref status);
            Api.usiContainerSetScalarString(timestampFormat, strTimeFormat, ref status);
            Api.usiStringFree(strTimeFormat, ref status);
            IntPtr usiFormatStringTime = Api.usiStringCreateW("usiFormatStringTime", ref status);
            Api.usiEnvironmentSetParameter(ptrEnv, usiFormatStringTime, timestampFormat, ref status);
            Api.usiStringFree(usiFormatStringTime, ref status);
            // The format container is released once set on the environment; only the environment
            // pointer is kept.
            Api.usiRelease(timestampFormat);
          }
          // A failed status or missing environment throws before environment_ is set, so it stays
          // 0 and the next call tries again.
          if (tUsiStatus.eUSI_SUCCESS != status || IntPtr.Zero == ptrEnv)
            throw new System.ApplicationException("USI: Unable to get environment!");
                        
          environment_ = key;
          return key;
        }

        /// <summary>
        /// Helper Function: Connects a file with the given store type in the environment.
        /// Returns the key of the store or 0 if the file could not be connected.
        /// </summary>
        private int EnvironmentConnectFileNT_(int environment, string filename, string storeType, tUsiOpenMode openmode,
                                              string taggedmodel)
        {
          // 0 is returned on failure so Open can try another store type.
          int key = 0;
          tUsiStatus status = tUsiStatus.eUSI_SUCCESS;
          // Throws if the environment key was released by Close.
          IntPtr env = GetInstance_(environment);
          IntPtr filenameAsString = Api.usiStringCreateW(filename, ref status);
          IntPtr storeTypeAsString = Api.usiStringCreateW(storeType, ref status);
          IntPtr strTaggedModel = Api.usiStringCreateW(taggedmodel, ref status);
          // The open mode enum is passed as its numeric value; both Open overloads pass an empty
          // tagged model string.
          IntPtr ptrRet = Api.usiEnvironmentConnectFile(env, filenameAsString, storeTypeAsString, (uint)openmode, strTaggedModel, IntPtr.Zero, ref status);
          Api.usiStringFree(filenameAsString, ref status);
          Api.usiStringFree(storeTypeAsString, ref status);
          Api.usiStringFree(strTaggedModel, ref status);
          // Only a connected store gets a key; its pointer is then released by Close like all
          // others.
          if (IntPtr.Zero != ptrRet)
            key = GetKey_(ptrRet);
          
          return key;
        }

        /// <summary>
        /// Retrieves a list of all supported plugins for reading from USI.
        /// </summary>
        public DataPlugin[] GetDataPlugins()
        {
          // Starts empty so a missing instance list yields a zero-length result.
          DataPlugin[] datPlugins = new DataPlugin[0];

          // Get DataStoreManager
          int env = GetEnvironment_();
          IntPtr environment = GetInstance_(env);
          tUsiStatus status = tUsiStatus.eUSI_SUCCESS;
          // The plugin registry is reached as the store named ni.usi.config.datastore inside the
          // environment.
          IntPtr usiConfigStore = Api.usiStringCreateW("ni.usi.config.datastore", ref status);
          IntPtr usiDataStoreManager = Api.usiEnvironmentConnectStoreName(environment, usiConfigStore, IntPtr.Zero, ref status);
          Api.usiStringFree(usiConfigStore, ref status);
          if (tUsiStatus.eUSI_SUCCESS != status || IntPtr.Zero == usiDataStoreManager)
            throw new System.ApplicationException("Usi: Unable to open config!");

          // Get a list
          IntPtr ptrPath = Api.usiStringCreateW("/##data_store_manager.storetypes(system=0 model='TDM_1_0' importsupported=1 filefilters.extension='*')", ref status);
          // The query selects non-system store types for the TDM_1_0 model that support import and
          // list any file extension.
          IntPtr ptrInstList = Api.usiNodeGetInstList(usiDataStoreManager, ptrPath, ref status);
          Api.usiStringFree(ptrPath, ref status);
          if (IntPtr.Zero != ptrInstList)
          {
            // One result entry per listed store type, at the same index as in the instance list.
            uint nSize = Api.usiInstListSize(ptrInstList, ref status);
            Array.Resize<DataPlugin>(ref datPlugins, (int)nSize);
            for (uint i = 0; i < nSize; ++i)
            {
              IntPtr ptrInst = Api.usiInstListGetAt(ptrInstList, i, ref status);
              // A null entry leaves its slot as Array.Resize created it.
              if (IntPtr.Zero != ptrInst)
              {
                // name
                IntPtr ptrData = Api.usiStringCreateW("name", ref status);
                // Each text attribute is read as a scalar USI string, copied into the result, then
                // freed.
                IntPtr ptrValue = Api.usiNodeGetScalarString(ptrInst, ptrData, ref status);
                Api.usiStringFree(ptrData, ref status);
                if (IntPtr.Zero != ptrValue)
                {
                  datPlugins[i].name = StringCStrW_(ptrValue, ref status);
                  Api.usiStringFree(ptrValue, ref status);
                }
                // decription
                ptrData = Api.usiStringCreateW("description", ref status);
                ptrValue = Api.usiNodeGetScalarString(ptrInst, ptrData, ref status);
                Api.usiStringFree(ptrData, ref status);
                if (IntPtr.Zero != ptrValue)
                {
                  datPlugins[i].description = StringCStrW_(ptrValue, ref status);
                  Api.usiStringFree(ptrValue, ref status);
                }

                // extensions
                datPlugins[i].extensions = new List<String>();

                // extensions is filled from the filefilters.name attribute, one entry per string
                // in that container.
                ptrData = Api.usiStringCreateW("filefilters.name", ref status);
                ptrValue = Api.usiNodeGetValue(ptrInst, ptrData, ref status);
                Api.usiStringFree(ptrData, ref status);
                if (IntPtr.Zero != ptrValue)
                {
                  uint nVals = Api.usiContainerSize(ptrValue, ref status);
                  for (uint j = 0; j < nVals; ++j)
                  {
                    IntPtr ptrElement = Api.usiContainerGetStringByIndex(ptrValue, j, ref status);
                    datPlugins[i].extensions.Add(StringCStrW_(ptrElement, ref status));
                  }
                  Api.usiRelease(ptrValue);
                }

                // Each instance, then the list and the store manager, are released here, so
                // nothing from this method stays in keys_.
                Api.usiRelease(ptrInst);
              }

            }
            Api.usiRelease(ptrInstList);
          }
          

          // Release DataStoreManager
          Api.usiRelease(usiDataStoreManager);
          
          return datPlugins;
        }

        /// <summary>
        /// Retrieves for a filename all supported plugin types
        /// </summary>
        private string[] GetPluginTypes_(string filename)
        {
          string[] types = new string[0];
          // Example: "run.tdm" gives ".tdm", trimmed to "tdm"; a name without extension returns an
          // empty array before any USI call.
          string extension = System.IO.Path.GetExtension(filename);
          if ((extension.Length > 0) && ('.' == extension[0])) extension = extension.Substring(1); // remove '.'
          if (0 == extension.Length) // no extension
            return types;
          
          // Get DataStoreManager
          int env = GetEnvironment_();
          IntPtr environment = GetInstance_(env);
          tUsiStatus status = tUsiStatus.eUSI_SUCCESS;
          IntPtr usiConfigStore = Api.usiStringCreateW("ni.usi.config.datastore", ref status);
          IntPtr usiDataStoreManager = Api.usiEnvironmentConnectStoreName(environment, usiConfigStore, IntPtr.Zero, ref status);
          Api.usiStringFree(usiConfigStore, ref status);
          if (tUsiStatus.eUSI_SUCCESS != status || IntPtr.Zero == usiDataStoreManager)
            throw new System.ApplicationException("Usi: Unable to open config!");

          // The extension is matched against each store type's filter list with @=, and .name
          // selects only the type names, so ptrValue is a container of strings.
          IntPtr ptrPath = Api.usiStringCreateW("/##data_store_manager.storetypes(system=0 model='TDM_1_0' importsupported=1 filefilters.extension@='" + extension + "').name", ref status);
          IntPtr ptrValue = Api.usiNodeGetValue(usiDataStoreManager, ptrPath, ref status);
          Api.usiStringFree(ptrPath, ref status);
          if (IntPtr.Zero != ptrValue)
          {
            uint nSize = Api.usiContainerSize(ptrValue, ref status);
            // Types are returned in the order the registry lists them, which is the order Open
            // tries them in.
            if (nSize > 0)
            {
              Array.Resize<string>(ref types, (int)nSize);
              for (uint i = 0; i < nSize; ++i)
              {
                IntPtr ptrElement = Api.usiContainerGetStringByIndex(ptrValue, i, ref status);
                types[i] = StringCStrW_(ptrElement, ref status);
              }
            }
            Api.usiRelease(ptrValue);
          }

          // Release DataStoreManager
          Api.usiRelease(usiDataStoreManager);

          return types;
        }

        /// <summary>
        /// Opens a new file in the given openmode. The result is the key of the model-root-node.
        /// </summary>
        public int Open(string filename, tUsiOpenMode openmode)
        {
          // One file per instance; Close must run before opening another.
          if (alreadyOpen_)
            throw new System.ApplicationException("Usi: Already opened!");

          // Creates or reuses the environment; GetPluginTypes_ then reuses the same cached key.
          int env = GetEnvironment_();
          
          string[] types = GetPluginTypes_(filename);

          if (0 == types.Length)
            throw new System.ApplicationException("Usi: No plugin registered for file extension!");

          int key = 0;
          // Each registered store type is tried in turn and the first that connects wins; with two
          // types where the first fails, the second's store key is used.
          foreach (String type in types)
          {
            key = EnvironmentConnectFileNT_(env, filename, type, openmode, "");
            if (0 != key)
              break;
          }

          if (0 == key)
            throw new System.ApplicationException("Usi: Unable to open store!");

          // The store key stays registered for Close, and callers get the root node's key; if
          // /##tdm_root is missing the call throws and alreadyOpen_ stays false.
          int root = ElementGetRelation_(key, "/##tdm_root");
          alreadyOpen_ = true;
          return root;
        }

        /// <summary>
        /// Opens a new file for a given plugin type in the given openmode. The result is the key of the model-root-node.
        /// </summary>
        public int Open(string filename, string storeType, tUsiOpenMode openmode)
        {
          if (alreadyOpen_)
            throw new System.ApplicationException("Already opened!");

          int env = GetEnvironment_();
          // No extension lookup here: the caller names the store type directly.
          int key = EnvironmentConnectFileNT_(env, filename, storeType, openmode, "");

          if (0 == key)
            throw new System.ApplicationException("Usi: Unable to open store!");

          int root = ElementGetRelation_(key, "/##tdm_root");
          alreadyOpen_ = true;
          return root;
        }

        /// <summary>
        /// Retrieves a specified node depending on the node to start and the relation.
        /// </summary>
        private int ElementGetRelation_(int node, string path)
        {
          int key = 0;
          tUsiStatus status = tUsiStatus.eUSI_SUCCESS;
          // node must be a live key; the related instance gets a key of its own.
          IntPtr startNode = GetInstance_(node);
          IntPtr ptrRel = Api.usiStringCreateW(path, ref status);
          IntPtr ptrRes = Api.usiNodeGetInstance(startNode, ptrRel, ref status);
          Api.usiStringFree(ptrRel, ref status);
          if (IntPtr.Zero != ptrRes)
            key = GetKey_(ptrRes);
          // A non-null result is keyed before this check, so even when the status fails and this
          // throws, Close still releases it.
          if (tUsiStatus.eUSI_SUCCESS != status || IntPtr.Zero == ptrRes)
            throw new System.ApplicationException("Usi: Unable to get related element!");
          
          return key;
        }

        /// <summary>
        /// Enumerates relations for a specified element. Passing "*" assert that all elements are returned.
        /// </summary>
        public int[] ElementGetRelations(int element, string path)
        {
          int[] relElem = new int[0];
          tUsiStatus status = tUsiStatus.eUSI_SUCCESS;
          IntPtr ptrRes = GetInstance_(element);
          IntPtr ptrRel = Api.usiStringCreateW(path, ref status);
          IntPtr ptrInstList = Api.usiNodeGetInstList(ptrRes, ptrRel, ref status);
          Api.usiStringFree(ptrRel, ref status);
          // An empty list is not an error; only a failed call or missing list throws.
          if (tUsiStatus.eUSI_SUCCESS != status || IntPtr.Zero == ptrInstList) 
            throw new System.ApplicationException("Usi: Unable to get related elements!");
          
          uint size = Api.usiInstListSize(ptrInstList, ref status);
          if (size > 0) 
            Array.Resize<int>(ref relElem, (int)size);

          // status is reset so the loop below judges only the per-item calls.
          status = tUsiStatus.eUSI_SUCCESS;
          for (uint i = 0; i < size; ++i)
          {
            IntPtr element_i = Api.usiInstListGetAt(ptrInstList, i, ref status);
            if (tUsiStatus.eUSI_SUCCESS != status)
              break;
            // Each related instance receives a new key, so repeated enumerations keep adding keys
            // until Close.
            relElem[i] = GetKey_(element_i);
          }
          Api.usiRelease(ptrInstList);

          // Keys issued before a failing item stay registered but are not returned to the caller.
          if (tUsiStatus.eUSI_SUCCESS != status)
            throw new System.ApplicationException("Usi: unable to get instances from list!");
          return relElem;
        }

        /// <summary>
        /// Retrieves all property names for an element (model and/or source instance).
        /// </summary>
        public string[] ElementGetPropertyNames(int element, bool baseProperties, bool customProperties)
        {
          List<String> props = new List<string>();
          tUsiStatus status = tUsiStatus.eUSI_SUCCESS;
          IntPtr ptrElement = GetInstance_(element);

          // base props
          if (baseProperties)
          {
            // Base properties come from the model: the instance's store gives the model, the model
            // gives the entity type, and each step's pointer is released once the next is
            // obtained.
            IntPtr ptrStore = Api.usiInstanceGetStore(ptrElement, ref status);
            IntPtr ptrModel = Api.usiStoreGetModel(ptrStore, ref status);
            Api.usiRelease(ptrStore);
            IntPtr ptrType = Api.usiModelGetEntityOfInstance(ptrModel, ptrElement, ref status);
            Api.usiRelease(ptrModel);
            IntPtr ptrAttribut = Api.usiEntityListAttributes(ptrType, ref status);
            uint size = Api.usiContainerSize(ptrAttribut, ref status);
            for (uint i = 0; i < size; ++i)
            {
              IntPtr ptrString = Api.usiContainerGetStringByIndex(ptrAttribut, i, ref status);
              // Attributes whose type is eInstanceUsi are skipped, so only value attributes are
              // listed as base properties.
              if (tUsiType.eInstanceUsi != Api.usiEntityGetAttributeType(ptrType, ptrString, ref status))
                props.Add(StringCStrW_(ptrString, ref status));
            }
            Api.usiRelease(ptrType);
            Api.usiRelease(ptrAttribut);
          }

          // custom props
          if (customProperties)
          {
            // Custom properties are the instance's own attributes, appended after the base ones
            // without removing duplicates.
            IntPtr ptrProps = Api.usiInstanceGetInstanceAttributes(ptrElement, ref status);
            uint size = Api.usiContainerSize(ptrProps, ref status);
            for (uint i = 0; i < size; ++i)
            {
              IntPtr ptrString = Api.usiContainerGetStringByIndex(ptrProps, i, ref status);
              props.Add(StringCStrW_(ptrString, ref status));
            }
            Api.usiRelease(ptrProps);
          }

          // The result lists base names first, then custom names.
          string[] retVal = new string[props.Count];
          props.CopyTo(retVal);
          return retVal;
        }
        
        /// <summary>
        /// Gets a value from an element - first the instance values then the model values are considered.
        /// </summary>
        public Object ElementGetPropertyValue(int element, string propertyName)
        {
          // The bare Object is the not-found result; callers compare its exact type with object to
          // detect it.
          Object retVal = new Object();
          tUsiStatus status = tUsiStatus.eUSI_SUCCESS;
          IntPtr ptrElement = GetInstance_(element);
           
          // bulk data
          IntPtr ptrString = Api.usiStringCreateW(propertyName, ref status);
          // The bulk lookup uses its own status variable; whether a value is read is decided by
          // the null check below.
          tUsiStatus bulkStatus = tUsiStatus.eUSI_SUCCESS;
          IntPtr ptrBulk = Api.usiInstanceGetBulk(ptrElement, ptrString, ref bulkStatus);
          Api.usiStringFree(ptrString, ref status);
          if (IntPtr.Zero != ptrBulk)
          {
            // An empty bulk skips conversion and returns the sentinel.
            if (0 < Api.usiBulkSize(ptrBulk, ref status))
            {
              bool asTime = false;
              // Time bulks are switched to string retrieval and flagged, so CopyContainerToObject_
              // parses the strings into DateTime values.
              if (tUsiType.eTimeUsi == Api.usiBulkGetType(ptrBulk, ref status))
                { Api.usiBulkSetRetrievalType(ptrBulk, tUsiType.eStringUsi, ref status); asTime = true; }
              IntPtr ptrValues = Api.usiBulkGetValues(ptrBulk, ref status);
              if (IntPtr.Zero != ptrValues)
              {
                // Example: a property holding one double yields a boxed double; three doubles
                // yield a double[3].
                CopyContainerToObject_(ptrValues, asTime, ref retVal);
                Api.usiRelease(ptrValues);
              }
            }

            Api.usiRelease(ptrBulk);
          }
          
          return retVal;
        }
        
        /// <summary>
        /// Checks for the existence of a property
        /// </summary>
        public bool ElementDoesPropertyExist(int element, string propertyName)
        {
           tUsiStatus status = tUsiStatus.eUSI_SUCCESS;
           IntPtr ptrElement = GetInstance_(element);
           IntPtr ptrString = Api.usiStringCreateW(propertyName, ref status);
           // A property counts as existing exactly when a bulk can be obtained for its name; the
           // bulk is only released, never read.
           IntPtr ptrBulk = Api.usiInstanceGetBulk(ptrElement, ptrString, ref status);
           Api.usiStringFree(ptrString, ref status);
           if (IntPtr.Zero == ptrBulk)
             return false;

            Api.usiRelease(ptrBulk);
            return true;
        }

        /// <summary>
        /// Get the type and size for a channel
        /// </summary>
        public void ChannelGetTypeAndSize(int channel, out tUsiType type, out UInt64 size)
        {
          // These defaults remain when the group has no typed matrix or no bulk for the channel:
          // eNoTypeUsi and size 0.
          type = tUsiType.eNoTypeUsi;
          size = 0;
          tUsiStatus status = tUsiStatus.eUSI_SUCCESS;

          IntPtr ptrChannel = GetInstance_(channel);

          IntPtr ptrString = Api.usiStringCreateW("group", ref status);
          // The channel's data is reached through its group, by looking up the channel's bulk in
          // the group's typed matrix.
          IntPtr ptrGroup = Api.usiNodeGetInstance(ptrChannel, ptrString, ref status);
          Api.usiStringFree(ptrString, ref status);
          // A channel without a group throws instead of returning the defaults.
          if (IntPtr.Zero == ptrGroup)
            throw new System.ApplicationException("USI: unable to get group!");

          IntPtr ptrMatrix =  Api.usiInstanceGetTypedMatrix(ptrGroup, 2, ref status);
          if(IntPtr.Zero != ptrMatrix)
          {
             IntPtr ptrBulk = Api.usiMatrixGetBulk(ptrMatrix, ptrChannel, ref status);
             
             if (IntPtr.Zero != ptrBulk)
             {
               type = Api.usiBulkGetType(ptrBulk, ref status);
               // The size is read as 64-bit, so counts beyond the uint range are reported in full.
               size = Api.usiBulkSize64(ptrBulk, ref status);          
               Api.usiRelease(ptrBulk);
             }
             Api.usiRelease(ptrMatrix);
          }
          Api.usiRelease(ptrGroup);
        }

        /// <summary>
        /// Get the values of a channel
        /// </summary>
        public Object ChannelGetValues(int channel, UInt64 skip, UInt64 count)
        {
          // Returned unchanged as the not-found sentinel if no matrix, bulk or values are
          // obtained.
          Object retVal = new Object();
          tUsiStatus status = tUsiStatus.eUSI_SUCCESS;
          tUsiStatus bulkstatus = tUsiStatus.eUSI_SUCCESS;

          IntPtr ptrChannel = GetInstance_(channel);

          IntPtr ptrString = Api.usiStringCreateW("group", ref status);
          IntPtr ptrGroup = Api.usiNodeGetInstance(ptrChannel, ptrString, ref status);
          Api.usiStringFree(ptrString, ref status);
          if (IntPtr.Zero == ptrGroup)
            throw new System.ApplicationException("unable to get group!");

          IntPtr ptrMatrix =  Api.usiInstanceGetTypedMatrix(ptrGroup, 2, ref status);
          if(IntPtr.Zero != ptrMatrix)
          {
            IntPtr ptrBulk = Api.usiMatrixGetBulk(ptrMatrix, ptrChannel, ref status);
            
            if (IntPtr.Zero != ptrBulk)
            {
               // The type is checked before reading so time values can be converted and parsed
               // afterwards.
               bool asTime = (tUsiType.eTimeUsi == Api.usiBulkGetType(ptrBulk, ref status));
               // Reads count values after skipping skip; this call's status is kept apart in
               // bulkstatus and tested at the end.
               IntPtr ptrValues = Api.usiBulkGetValuesSubset(ptrBulk, skip, count, ref bulkstatus);
               if (IntPtr.Zero != ptrValues)
               {
                 if (asTime)
                    Api.usiContainerChangeType(ptrValues, tUsiType.eStringUsi, ref status);

                  // A count of 1 yields a boxed scalar and larger counts a typed array, as decided
                  // in CopyContainerToObject_.
                  CopyContainerToObject_(ptrValues, asTime, ref retVal);
                  Api.usiRelease(ptrValues);
               }
               Api.usiRelease(ptrBulk);
            }
            Api.usiRelease(ptrMatrix);
          }
          // All intermediates are released before the status check, so the exception path does not
          // keep them.
          Api.usiRelease(ptrGroup);

          // Only the subset read's status raises here; other missing steps show up as the sentinel
          // result instead.
          if (tUsiStatus.eUSI_SUCCESS != bulkstatus)
            throw new System.ApplicationException("Usi: Error occured on retrieving values!");
          
          return retVal;
        }

        /// <summary>
        /// Get a property in the this subclass or a given default.
        /// </summary>
        private object ElementGetPropertyValueIfExists_<T>(int element, string propertyName, T defaultValue)
        {
          // Missing values come back as null or the bare Object sentinel; both are replaced by
          // defaultValue.
          object ret = ElementGetPropertyValue(element, propertyName);

          if ((null == ret) || (typeof(object) == ret.GetType()))
          {
            ret = defaultValue;
          }

          // The result is boxed; callers cast it to the type they expect.
          return ret;
        }
               
        /// <summary>
        /// Get the XOutput related properties for a channel.
        /// </summary>
        public bool ChannelGetWaveFormProperties(int channel, out int wf_samples, out double wf_increment, 
                                                 out double wf_start_offset, out String wf_xname, 
                                                 out String wf_xunit_string, out String wf_time_pref,
                                                 out Object wf_start_time)
        {
          // All out values are assigned first, so they hold these defaults when the method returns
          // false.
          wf_samples = 0;
          wf_increment = Double.NaN;
          wf_start_offset = Double.NaN;
          wf_xname = "NoName";
          wf_xunit_string = "";
          wf_time_pref = "relative";
          wf_start_time = new DateTime(1904, 1, 1);

          // wf_samples decides whether the channel carries waveform properties; without it nothing
          // else is read.
          if (false == ElementDoesPropertyExist(channel, "wf_samples"))
            return false;

          // Each property falls back to the same default as above when its value is missing.
          wf_samples         = (int)ElementGetPropertyValueIfExists_<int>(channel, "wf_samples", 0);
          wf_increment       = (double)ElementGetPropertyValueIfExists_<double>(channel, "wf_increment", Double.NaN);
          wf_start_offset    = (double)ElementGetPropertyValueIfExists_<double>(channel, "wf_start_offset", Double.NaN);
          wf_xname           = (string)ElementGetPropertyValueIfExists_<String>(channel, "wf_xname", "NoName");
          wf_xunit_string    = (string)ElementGetPropertyValueIfExists_<String>(channel, "wf_xunit_string", "");
          wf_time_pref       = (string)ElementGetPropertyValueIfExists_<String>(channel, "wf_time_pref", "relative");
          // wf_start_time stays typed as object, since it holds either the value read from the
          // file or the DateTime default.
          wf_start_time      = ElementGetPropertyValueIfExists_<Object>(channel, "wf_start_time", new DateTime(1904, 1, 1));
                   
          // true means wf_samples exists, even if other properties fell back to defaults.
          return true;
        }
    } 
}
