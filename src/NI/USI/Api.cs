/*
 * Declares the native entry points of the usi library for platform invoke and holds no managed
 * logic. Native objects appear only as IntPtr handles: environments, stores, models, entities,
 * nodes, instance lists, instances, matrices, bulks, containers and strings, each returned by one
 * call and passed into later ones. All calls except usiInit, usiCleanup and usiRelease take a
 * tUsiStatus by reference for the native side to fill. usiStringCreateW is the only entry point
 * that takes a managed string; every other parameter is a handle, a number or a tUsiType.
 */
using System;
using System.Runtime.InteropServices;

namespace NI.USI
{
    /// <summary>
    /// P/Invoke surface of the native storage library ("usi") that Tdm drives.
    /// </summary>
    internal static class Api
    {
        /// <summary>
        /// DllImport probes this bare name with the platform's usual prefix and extension, such as
        /// usi.dll on Windows or libusi.so on Linux.
        /// </summary>
        private const string Lib = "usi";

        /// <summary>
        /// These three have no status parameter, so no failure can come back through their
        /// signatures.
        /// </summary>
        [DllImport(Lib)] public static extern void usiInit();
        [DllImport(Lib)] public static extern void usiCleanup();
        [DllImport(Lib)] public static extern void usiRelease(IntPtr obj);

        /// <summary>
        /// MarshalAs LPWStr sends the text as a null-terminated UTF-16 buffer that is valid only
        /// for the duration of the call. The native side returns a handle instead.
        /// </summary>
        [DllImport(Lib)] public static extern IntPtr usiStringCreateW([MarshalAs(UnmanagedType.LPWStr)] string str, ref tUsiStatus status);
        [DllImport(Lib)] public static extern void usiStringFree(IntPtr str, ref tUsiStatus status);
        /// <summary>
        /// The result is a raw pointer, not a string, so the marshaller converts nothing and the
        /// caller must read the characters itself.
        /// </summary>
        [DllImport(Lib)] public static extern IntPtr usiStringCStrW(IntPtr str, ref tUsiStatus status);

        [DllImport(Lib)] public static extern IntPtr usiGetEnvironment(uint clientId, IntPtr type, uint version, ref tUsiStatus status);
        [DllImport(Lib)] public static extern void usiEnvironmentSetParameter(IntPtr env, IntPtr name, IntPtr value, ref tUsiStatus status);
        /// <summary>
        /// Both connect calls return a store handle. The first takes a file name, a store type and
        /// a uint open mode, and the second takes only a store name.
        /// </summary>
        [DllImport(Lib)] public static extern IntPtr usiEnvironmentConnectFile(IntPtr env, IntPtr filename, IntPtr storeType, uint openmode, IntPtr taggedModel, IntPtr reserved, ref tUsiStatus status);
        [DllImport(Lib)] public static extern IntPtr usiEnvironmentConnectStoreName(IntPtr env, IntPtr storeName, IntPtr reserved, ref tUsiStatus status);

        [DllImport(Lib)] public static extern IntPtr usiStoreGetModel(IntPtr store, ref tUsiStatus status);
        [DllImport(Lib)] public static extern IntPtr usiModelGetEntityOfInstance(IntPtr model, IntPtr instance, ref tUsiStatus status);
        [DllImport(Lib)] public static extern IntPtr usiEntityListAttributes(IntPtr entity, ref tUsiStatus status);
        /// <summary>
        /// Enum results such as tUsiType are marshalled as their underlying integer type, so that
        /// type's size must match what the native function returns.
        /// </summary>
        [DllImport(Lib)] public static extern tUsiType usiEntityGetAttributeType(IntPtr entity, IntPtr name, ref tUsiStatus status);

        [DllImport(Lib)] public static extern IntPtr usiNodeGetInstance(IntPtr node, IntPtr path, ref tUsiStatus status);
        [DllImport(Lib)] public static extern IntPtr usiNodeGetInstList(IntPtr node, IntPtr path, ref tUsiStatus status);
        [DllImport(Lib)] public static extern IntPtr usiNodeGetScalarString(IntPtr node, IntPtr path, ref tUsiStatus status);
        [DllImport(Lib)] public static extern IntPtr usiNodeGetValue(IntPtr node, IntPtr path, ref tUsiStatus status);
        /// <summary>
        /// Instance lists use a uint count and a uint index, so valid indexes run from 0 to the
        /// count minus one.
        /// </summary>
        [DllImport(Lib)] public static extern uint usiInstListSize(IntPtr list, ref tUsiStatus status);
        [DllImport(Lib)] public static extern IntPtr usiInstListGetAt(IntPtr list, uint index, ref tUsiStatus status);

        [DllImport(Lib)] public static extern IntPtr usiInstanceGetStore(IntPtr instance, ref tUsiStatus status);
        [DllImport(Lib)] public static extern IntPtr usiInstanceGetInstanceAttributes(IntPtr instance, ref tUsiStatus status);
        [DllImport(Lib)] public static extern IntPtr usiInstanceGetBulk(IntPtr instance, IntPtr name, ref tUsiStatus status);
        [DllImport(Lib)] public static extern IntPtr usiInstanceGetTypedMatrix(IntPtr instance, uint matrixType, ref tUsiStatus status);
        [DllImport(Lib)] public static extern IntPtr usiMatrixGetBulk(IntPtr matrix, IntPtr channel, ref tUsiStatus status);

        [DllImport(Lib)] public static extern uint usiBulkSize(IntPtr bulk, ref tUsiStatus status);
        /// <summary>
        /// Bulk sizes come in 32-bit and 64-bit forms. usiBulkSize64, together with the ulong skip
        /// and count of usiBulkGetValuesSubset, can describe more than uint.MaxValue items.
        /// </summary>
        [DllImport(Lib)] public static extern ulong usiBulkSize64(IntPtr bulk, ref tUsiStatus status);
        [DllImport(Lib)] public static extern tUsiType usiBulkGetType(IntPtr bulk, ref tUsiStatus status);
        [DllImport(Lib)] public static extern void usiBulkSetRetrievalType(IntPtr bulk, tUsiType type, ref tUsiStatus status);
        [DllImport(Lib)] public static extern IntPtr usiBulkGetValues(IntPtr bulk, ref tUsiStatus status);
        [DllImport(Lib)] public static extern IntPtr usiBulkGetValuesSubset(IntPtr bulk, ulong skip, ulong count, ref tUsiStatus status);

        [DllImport(Lib)] public static extern IntPtr usiCreateContainer(ref tUsiStatus status);
        [DllImport(Lib)] public static extern uint usiContainerSize(IntPtr container, ref tUsiStatus status);
        [DllImport(Lib)] public static extern tUsiType usiContainerGetType(IntPtr container, ref tUsiStatus status);
        [DllImport(Lib)] public static extern void usiContainerChangeType(IntPtr container, tUsiType type, ref tUsiStatus status);
        [DllImport(Lib)] public static extern void usiContainerSetScalarString(IntPtr container, IntPtr str, ref tUsiStatus status);
        [DllImport(Lib)] public static extern IntPtr usiContainerGetScalarString(IntPtr container, ref tUsiStatus status);
        [DllImport(Lib)] public static extern IntPtr usiContainerGetStringByIndex(IntPtr container, uint index, ref tUsiStatus status);
        /// <summary>
        /// Each scalar getter returns a blittable C# type of the named width, from sbyte for Int8
        /// to double for Float64, so no conversion happens in marshalling.
        /// </summary>
        [DllImport(Lib)] public static extern sbyte usiContainerGetScalarInt8(IntPtr container, ref tUsiStatus status);
        [DllImport(Lib)] public static extern short usiContainerGetScalarInt16(IntPtr container, ref tUsiStatus status);
        [DllImport(Lib)] public static extern int usiContainerGetScalarInt32(IntPtr container, ref tUsiStatus status);
        [DllImport(Lib)] public static extern long usiContainerGetScalarInt64(IntPtr container, ref tUsiStatus status);
        [DllImport(Lib)] public static extern byte usiContainerGetScalarUInt8(IntPtr container, ref tUsiStatus status);
        [DllImport(Lib)] public static extern ushort usiContainerGetScalarUInt16(IntPtr container, ref tUsiStatus status);
        [DllImport(Lib)] public static extern uint usiContainerGetScalarUInt32(IntPtr container, ref tUsiStatus status);
        [DllImport(Lib)] public static extern ulong usiContainerGetScalarUInt64(IntPtr container, ref tUsiStatus status);
        [DllImport(Lib)] public static extern float usiContainerGetScalarFloat32(IntPtr container, ref tUsiStatus status);
        [DllImport(Lib)] public static extern double usiContainerGetScalarFloat64(IntPtr container, ref tUsiStatus status);
        /// <summary>
        /// Array getters return only a pointer, and no element count is part of the result. The
        /// caller must get the count elsewhere before copying, for example with Marshal.Copy into a
        /// float[] for the Float32 form.
        /// </summary>
        [DllImport(Lib)] public static extern IntPtr usiContainerGetArrayInt8(IntPtr container, ref tUsiStatus status);
        [DllImport(Lib)] public static extern IntPtr usiContainerGetArrayInt16(IntPtr container, ref tUsiStatus status);
        [DllImport(Lib)] public static extern IntPtr usiContainerGetArrayInt32(IntPtr container, ref tUsiStatus status);
        [DllImport(Lib)] public static extern IntPtr usiContainerGetArrayInt64(IntPtr container, ref tUsiStatus status);
        [DllImport(Lib)] public static extern IntPtr usiContainerGetArrayUInt8(IntPtr container, ref tUsiStatus status);
        [DllImport(Lib)] public static extern IntPtr usiContainerGetArrayUInt16(IntPtr container, ref tUsiStatus status);
        [DllImport(Lib)] public static extern IntPtr usiContainerGetArrayUInt32(IntPtr container, ref tUsiStatus status);
        [DllImport(Lib)] public static extern IntPtr usiContainerGetArrayUInt64(IntPtr container, ref tUsiStatus status);
        [DllImport(Lib)] public static extern IntPtr usiContainerGetArrayFloat32(IntPtr container, ref tUsiStatus status);
        [DllImport(Lib)] public static extern IntPtr usiContainerGetArrayFloat64(IntPtr container, ref tUsiStatus status);
    }
}
