/*
 * Declares P/Invoke entry points into the native library "usi". They are grouped as runtime setup,
 * string conversion, environment and store lookup, node and instance navigation, bulk access, and
 * typed containers. Native objects cross the boundary only as opaque IntPtr handles. Text goes in
 * as a handle made by usiStringCreateW and comes back as a raw pointer from usiStringCStrW. Every
 * declaration outside the runtime region ends with a tUsiStatus passed by ref, so callers must
 * supply a status variable for each call and inspect it afterwards.
 */
using System;
using System.Runtime.InteropServices;

namespace TELRAVIK.USI
{
    /// <summary>
    /// The calls into the native USI runtime that Tdm makes. Handles are IntPtr, and a failing
    /// call writes its tUsiStatus into stat.
    /// </summary>
    internal static class Api
    {
        #region <Runtime>
        /// <summary>
        /// Without a path or extension, the runtime probes for "usi" with the platform's usual
        /// prefix and suffix, such as usi.dll or libusi.so.
        /// </summary>
        [DllImport("usi")] internal static extern void usiInit();
        [DllImport("usi")] internal static extern void usiCleanup();
        /// <summary>
        /// Takes any handle type as a plain IntPtr, so nothing here ties a release to the call that
        /// produced the handle.
        /// </summary>
        [DllImport("usi")] internal static extern void usiRelease(IntPtr handle);
        #endregion

        #region <Strings>
        /// <summary>
        /// CharSet.Unicode marshals the managed string as a UTF-16 pointer, matching the W suffix.
        /// The returned handle is the kind of IntPtr that the name, path, uri and value parameters
        /// below take.
        /// </summary>
        [DllImport("usi", CharSet = CharSet.Unicode)] internal static extern IntPtr usiStringCreateW(String text, ref tUsiStatus stat);
        /// <summary>
        /// Returns a raw pointer rather than a managed string, so the caller must convert it, for
        /// example with Marshal.PtrToStringUni.
        /// </summary>
        [DllImport("usi")] internal static extern IntPtr usiStringCStrW(IntPtr usString, ref tUsiStatus stat);
        /// <summary>
        /// Takes the same kind of handle that usiStringCreateW returns.
        /// </summary>
        [DllImport("usi")] internal static extern void usiStringFree(IntPtr usString, ref tUsiStatus stat);
        #endregion

        #region <Environment and store>
        /// <summary>
        /// The uri is a string handle, not a managed string. clientId and version cross as 32-bit
        /// unsigned values.
        /// </summary>
        [DllImport("usi")] internal static extern IntPtr usiGetEnvironment(uint clientId, IntPtr uri, uint version, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern void usiEnvironmentSetParameter(IntPtr environment, IntPtr name, IntPtr value, ref tUsiStatus stat);
        /// <summary>
        /// Apart from environment, the file, store type, tagged model and parameter are all
        /// handles, and openMode is a 32-bit unsigned flag value. The result is a handle that
        /// usiStoreGetModel can take.
        /// </summary>
        [DllImport("usi")] internal static extern IntPtr usiEnvironmentConnectFile(IntPtr environment, IntPtr file, IntPtr storeType, uint openMode, IntPtr taggedModel, IntPtr parameter, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern IntPtr usiEnvironmentConnectStoreName(IntPtr environment, IntPtr storeName, IntPtr parameter, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern IntPtr usiStoreGetModel(IntPtr store, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern IntPtr usiModelGetEntityOfInstance(IntPtr model, IntPtr instance, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern IntPtr usiEntityListAttributes(IntPtr entity, ref tUsiStatus stat);
        /// <summary>
        /// tUsiType is returned by value and marshaled as the enum's underlying integer type. That
        /// type's width must therefore match the native one, which also holds for the other
        /// tUsiType parameters and returns.
        /// </summary>
        [DllImport("usi")] internal static extern tUsiType usiEntityGetAttributeType(IntPtr entity, IntPtr attribute, ref tUsiStatus stat);
        #endregion

        #region <Nodes and instances>
        /// <summary>
        /// The node-lookup calls below share one shape: a node handle plus a path string handle,
        /// returning another handle.
        /// </summary>
        [DllImport("usi")] internal static extern IntPtr usiNodeGetInstance(IntPtr node, IntPtr path, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern IntPtr usiNodeGetInstList(IntPtr node, IntPtr path, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern IntPtr usiNodeGetScalarString(IntPtr node, IntPtr path, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern IntPtr usiNodeGetValue(IntPtr node, IntPtr path, ref tUsiStatus stat);
        /// <summary>
        /// The list size is a uint, the same width as the index usiInstListGetAt takes, so a list
        /// is walked with a uint counter.
        /// </summary>
        [DllImport("usi")] internal static extern uint usiInstListSize(IntPtr list, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern IntPtr usiInstListGetAt(IntPtr list, uint index, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern IntPtr usiInstanceGetStore(IntPtr instance, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern IntPtr usiInstanceGetInstanceAttributes(IntPtr instance, ref tUsiStatus stat);
        /// <summary>
        /// The bulk is chosen by a name string handle. usiMatrixGetBulk instead selects one by a
        /// channel handle within a matrix.
        /// </summary>
        [DllImport("usi")] internal static extern IntPtr usiInstanceGetBulk(IntPtr instance, IntPtr name, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern IntPtr usiInstanceGetTypedMatrix(IntPtr instance, uint matrixType, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern IntPtr usiMatrixGetBulk(IntPtr matrix, IntPtr channel, ref tUsiStatus stat);
        #endregion

        #region <Bulks>
        /// <summary>
        /// There are two size calls. The 64-bit one matches the UInt64 skip and count taken by
        /// usiBulkGetValuesSubset, while the 32-bit one returns only a uint.
        /// </summary>
        [DllImport("usi")] internal static extern uint usiBulkSize(IntPtr bulk, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern UInt64 usiBulkSize64(IntPtr bulk, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern tUsiType usiBulkGetType(IntPtr bulk, ref tUsiStatus stat);
        /// <summary>
        /// Takes a tUsiType by value, the same enum that usiBulkGetType returns.
        /// </summary>
        [DllImport("usi")] internal static extern void usiBulkSetRetrievalType(IntPtr bulk, tUsiType type, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern IntPtr usiBulkGetValues(IntPtr bulk, ref tUsiStatus stat);
        /// <summary>
        /// skip and count are UInt64, so a subset such as skip 1, count 2 can address bulks beyond
        /// the uint range.
        /// </summary>
        [DllImport("usi")] internal static extern IntPtr usiBulkGetValuesSubset(IntPtr bulk, UInt64 skip, UInt64 count, ref tUsiStatus stat);
        #endregion

        #region <Containers>
        /// <summary>
        /// Takes no input except the status, and returns a new container handle.
        /// </summary>
        [DllImport("usi")] internal static extern IntPtr usiCreateContainer(ref tUsiStatus stat);
        [DllImport("usi")] internal static extern void usiContainerSetScalarString(IntPtr container, IntPtr value, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern uint usiContainerSize(IntPtr container, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern tUsiType usiContainerGetType(IntPtr container, ref tUsiStatus stat);
        /// <summary>
        /// Takes the target tUsiType by value, the same enum that usiContainerGetType returns.
        /// </summary>
        [DllImport("usi")] internal static extern void usiContainerChangeType(IntPtr container, tUsiType type, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern IntPtr usiContainerGetStringByIndex(IntPtr container, uint index, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern IntPtr usiContainerGetScalarString(IntPtr container, ref tUsiStatus stat);
        /// <summary>
        /// The scalar getters return the value directly, with C# types of the same width and
        /// signedness. Int8 maps to SByte and UInt8 to Byte.
        /// </summary>
        [DllImport("usi")] internal static extern SByte usiContainerGetScalarInt8(IntPtr container, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern Int16 usiContainerGetScalarInt16(IntPtr container, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern Int32 usiContainerGetScalarInt32(IntPtr container, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern Int64 usiContainerGetScalarInt64(IntPtr container, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern Byte usiContainerGetScalarUInt8(IntPtr container, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern UInt16 usiContainerGetScalarUInt16(IntPtr container, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern UInt32 usiContainerGetScalarUInt32(IntPtr container, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern UInt64 usiContainerGetScalarUInt64(IntPtr container, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern float usiContainerGetScalarFloat32(IntPtr container, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern double usiContainerGetScalarFloat64(IntPtr container, ref tUsiStatus stat);
        /// <summary>
        /// The array getters return only a pointer and no length; the element count has to be
        /// obtained separately. Marshal.Copy has overloads for byte, short, int, long, float and
        /// double arrays, but none for sbyte or the unsigned 16, 32 and 64-bit types.
        /// </summary>
        [DllImport("usi")] internal static extern IntPtr usiContainerGetArrayInt8(IntPtr container, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern IntPtr usiContainerGetArrayInt16(IntPtr container, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern IntPtr usiContainerGetArrayInt32(IntPtr container, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern IntPtr usiContainerGetArrayInt64(IntPtr container, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern IntPtr usiContainerGetArrayUInt8(IntPtr container, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern IntPtr usiContainerGetArrayUInt16(IntPtr container, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern IntPtr usiContainerGetArrayUInt32(IntPtr container, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern IntPtr usiContainerGetArrayUInt64(IntPtr container, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern IntPtr usiContainerGetArrayFloat32(IntPtr container, ref tUsiStatus stat);
        [DllImport("usi")] internal static extern IntPtr usiContainerGetArrayFloat64(IntPtr container, ref tUsiStatus stat);
        #endregion
    }
}
