/*
 * Declares the public types of a client API: two enums, event delegate types and plain field-only
 * descriptor classes, most of which derive from an empty DataDescriptor base. Alongside them it
 * declares cdecl callback delegates that receive pointers to native structs, and it declares those
 * structs with a fixed size but no readable members. It also holds runtime support types:
 * exceptions for a module that fails to load, and ModuleUninitializer, a singleton that collects
 * EventHandlers under a lock and runs them newest-first when the AppDomain unloads or the process
 * exits.
 */
#pragma warning disable 1591  // Disable XML comment warnings since these are from auto generated code
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

namespace NatNetML
{
    /// <summary>
    /// The explicit values fix the integer each member converts to, so reordering the members does
    /// not change them.
    /// </summary>
    public enum ConnectionType
    {
        Multicast = 0,
        Unicast = 1
    }

    /// <summary>
    /// No member has an explicit value, so each one's integer is its position, from 0 for NAT_XYZs
    /// to 23 for NAT_ZYZr; inserting or moving a member shifts every value after it.
    /// </summary>
    public enum NATEulerOrder
    {
        NAT_XYZs,
        NAT_XYXs,
        NAT_XZYs,
        NAT_XZXs,

        NAT_YZXs,
        NAT_YZYs,
        NAT_YXZs,
        NAT_YXYs,

        NAT_ZXYs,
        NAT_ZXZs,
        NAT_ZYXs,
        NAT_ZYZs,

        NAT_ZYXr,
        NAT_XYXr,
        NAT_YZXr,
        NAT_XZXr,

        NAT_XZYr,
        NAT_YZYr,
        NAT_ZXYr,
        NAT_YXYr,

        NAT_YXZr,
        NAT_ZXZr,
        NAT_XYZr,
        NAT_ZYZr
    }

    #region Event Delegate definitions

    /// <summary>
    /// The client argument lets one handler tell which NatNetClientML delivered the frame.
    /// </summary>
    public delegate void FrameReadyEventHandler(FrameOfMocapData data, NatNetClientML client);

    public delegate void FrameReadyEventHandler2(object sender, NatNetEventArgs e);

    public delegate void UnknownMessageEventHandler(NatNetPacket packet, NatNetClientML client);

    public delegate void ServerDiscoveredHandler(DiscoveredServer server);
    #endregion

    #region User Class definitions

    /// <summary>
    /// This empty base lets cameras, marker sets, rigid bodies and the other descriptors be held
    /// together in one collection typed as DataDescriptor.
    /// </summary>
    public class DataDescriptor
    {
    }

    public class Marker
    {
        public float x;
        public float y;
        public float z;
    }

    public class Camera : DataDescriptor
    {
        public String Name;
        public float x;
        public float y;
        public float z;
        public float qx;
        public float qy;
        public float qz;
        public float qw;
    }

    public class MarkerSet : DataDescriptor
    {
        public String Name;
        public int nMarkers;
        public String[] MarkerNames;
    }

    public class RigidBody : DataDescriptor
    {
        public String Name;
        public int ID;
        public int parentID;
        public float offsetx, offsety, offsetz;
        public Marker[] MarkerPositions;
        /// <summary>
        /// Nothing here ties nMarkers to the lengths of MarkerPositions or MarkerRequiredLabels, so
        /// code reading this object cannot assume they match.
        /// </summary>
        public int nMarkers;
        public int[] MarkerRequiredLabels;
    }

    public class Skeleton : DataDescriptor
    {
        public String Name;
        public int ID;
        public int nRigidBodies;
        public RigidBody[] RigidBodies;
    }

    public class MarkerDescriptor : DataDescriptor
    {
        public String Name;
        public int ID;
        public float x;
        public float y;
        public float z;
        public float size;
        /// <summary>
        /// The @ prefix allows the C# keyword params to be used as the field name.
        /// </summary>
        public short @params;
    }

    public class AssetDescriptor : DataDescriptor
    {
        public String Name;
        public int AssetType;
        public int AssetID;

        public int nRigidBodies;
        public RigidBody[] RigidBodies;

        public int nMarkers;
        public MarkerDescriptor[] Markers;
    }

    public class ForcePlate : DataDescriptor
    {
        public String Serial;
        public int ID;
        public float Width;
        public float Length;
        public float OriginX;
        public float OriginY;
        public float OriginZ;
        public float[] CalMatrix;
        public float[] Corners;
        public int PlateType;
        public int ChannelDataType;
        public int ChannelCount;
        public string[] ChannelNames;
    }

    public class Device : DataDescriptor
    {
        public String Serial;
        public String Name;
        public int ID;
        public int DeviceType;
        public int ChannelDataType;
        public int ChannelCount;
        public String[] ChannelNames;
    }

    public class FrameOfMocapData
    {
    }

    public class NatNetClientML
    {
    }

    public class NatNetPacket
    {
    }

    public class DiscoveredServer
    {
    }

    public class NatNetEventArgs : EventArgs
    {
    }

    #endregion

    #region NativeWrapperStructs

    #region Callback delegate definitions
    /// <summary>
    /// When one of these delegates is marshaled to a function pointer, native code calls it with
    /// the cdecl convention. The managed delegate must stay referenced for as long as native code
    /// may call it, or the garbage collector can reclaim it and the call fails.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    unsafe internal delegate void NativeCallback_FrameReady(sFrameOfMocapData* pFrameOfData, void* pUserData);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    unsafe internal delegate void NativeCallback_UnknownMessage(sPacket* pPacket, void* pUserData);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    unsafe internal delegate void NativeServerDiscoveryCallback(sNatNetDiscoveredServer* pNewServer, void* pUserContext);
    #endregion

    #endregion
}
#pragma warning restore 1591


namespace CrtImplementationDetails
{
    [Serializable]
    internal class ModuleLoadException : Exception
    {
        /// <summary>
        /// This is the text to use when a second exception occurs after the one that stopped the
        /// module from loading.
        /// </summary>
        public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";

        protected ModuleLoadException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

        public ModuleLoadException(string message, Exception innerException) : base(message, innerException) { }

        public ModuleLoadException(string message) : base(message) { }
    }

    [Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        /// <summary>
        /// The placeholders are filled in order with the exception type, the message, the inner
        /// (primary) exception and the nested exception.
        /// </summary>
        private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";

        private Exception nestedException;

        protected ModuleLoadExceptionHandlerException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) {
            // This reads the value that GetObjectData stores under "NestedException", so the key
            // in both places must stay the same.
            NestedException = (Exception)info.GetValue("NestedException", typeof(Exception));
            // KeepAlive keeps this object reachable until this point, so it cannot be collected
            // while the method is still running.
            System.GC.KeepAlive(this);
        }

        public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) : base(message, innerException)
        {
            NestedException = nestedException;
        }

        public Exception NestedException
        {
            get
            {
                return nestedException;
            }
            set
            {
                nestedException = value;
            }
        }

        public override string ToString()
        {
            // When an exception is missing, its section prints as empty between the start and end
            // markers instead of failing.
            string innerText = InnerException != null ? InnerException.ToString() : string.Empty;
            string nestedText = NestedException != null ? NestedException.ToString() : string.Empty;

            // For example, if both exceptions are null and Message is "x", the result is the type
            // name, then "x", then two empty delimited sections.
            string result = string.Format(formatString, GetType(), Message ?? string.Empty, innerText, nestedText);
            System.GC.KeepAlive(this);
            return result;
        }

        [SecurityCritical]
        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            // The base class writes the standard exception fields first, then the nested exception
            // is added under its own key.
            base.GetObjectData(info, context);

            info.AddValue("NestedException", NestedException, typeof(Exception));
            System.GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// The handlers are kept on a Stack, and enumerating a Stack yields the last item pushed first,
    /// so the most recently added handler runs first at unload.
    /// </summary>
    internal class ModuleUninitializer : Stack
    {
        /// <summary>
        /// This lock is shared by AddHandler and SingletonDomainUnload, so a push cannot overlap a
        /// walk over the stack.
        /// </summary>
        private static object @lock;

        internal static ModuleUninitializer _ModuleUninitializer;

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool lockTaken = false;
            // lockTaken becomes true only once Monitor.Enter actually takes the lock, so the
            // finally block exits only a lock that is held, even if entering was interrupted.
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref lockTaken);
                // The handler's code is prepared now, so invoking it later during unload does not
                // need that work then.
                RuntimeHelpers.PrepareDelegate(handler);
                Push(handler);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }

        [SecurityCritical]
        static ModuleUninitializer()
        {
            // The lock is created before the instance is built, so it already exists by the time
            // any caller can reach AddHandler.
            @lock = new object();
            _ModuleUninitializer = new ModuleUninitializer();
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            // Subscribing the same handler to both events means the stack is walked whether the
            // domain unloads or the process exits.
            EventHandler handler = new EventHandler(this.SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += handler;
            AppDomain.CurrentDomain.ProcessExit += handler;
        }

        /// <summary>
        /// PrePrepareMethod asks for this method to be prepared ahead of time, because it runs
        /// while the domain is shutting down.
        /// </summary>
        [SecurityCritical]
        [PrePrepareMethod]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            IEnumerator enumerator;
            IDisposable disposable;

            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref lockTaken);
                // The enumerator is taken under the lock, so AddHandler cannot push while the walk
                // is in progress; changing a Stack during enumeration would throw.
                enumerator = GetEnumerator();
                try
                {
                    // Each handler receives the unload event's own source and arguments. If one
                    // handler throws, the remaining handlers are skipped, but both finally blocks
                    // still run.
                    while (enumerator.MoveNext())
                    {
                        ((EventHandler)enumerator.Current).Invoke(source, arguments);
                    }
                }
                finally
                {
                    // The enumerator is disposed only if it implements IDisposable.
                    disposable = enumerator as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }
    }
}

/// <summary>
/// Each of these structs fixes its size through StructLayout, and its single private field gives
/// managed code no access to the contents. Values can therefore only be copied whole or pointed at.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 64)]
[NativeCppClass]
internal struct EHExceptionRecord
{
    private long value;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct ICLRRuntimeHost
{
    private long value;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct ICorRuntimeHost
{
    private long value;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct IUnknown
{
    private long value;
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct _EXCEPTION_POINTERS
{
    private long value;
}

/// <summary>
/// UnsafeValueType marks the struct as holding a buffer that could overrun, so the runtime adds
/// checks around it.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
[UnsafeValueType]
internal struct _GUID
{
    /// <summary>
    /// The int covers only the first 4 of the 16 bytes; the rest exist only through the Size
    /// setting.
    /// </summary>
    private int value;
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
[UnsafeValueType]
internal struct __s_GUID
{
    private int value;
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct __std_exception_data
{
    private long value;
}

[StructLayout(LayoutKind.Sequential, Size = 36)]
[NativeCppClass]
[UnsafeValueType]
internal struct _s__RTTIBaseClassDescriptor
{
    private int value;
}

[StructLayout(LayoutKind.Sequential, Size = 20)]
[NativeCppClass]
internal struct _s__RTTIClassHierarchyDescriptor
{
    private int value;
}

[StructLayout(LayoutKind.Sequential, Size = 36)]
[NativeCppClass]
internal struct _s__RTTICompleteObjectLocator2
{
    private int value;
}

[StructLayout(LayoutKind.Sequential, Size = 272)]
[NativeCppClass]
[UnsafeValueType]
internal struct sAnchorDescription
{
    private int value;
}

[StructLayout(LayoutKind.Sequential, Size = 40)]
[UnsafeValueType]
[NativeCppClass]
internal struct sGPIOData
{
    private int value;
}

/// <summary>
/// The explicit size reserves 4360 bytes, so copying this struct by value copies the whole block,
/// not just the 4-byte field.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4360)]
[UnsafeValueType]
[NativeCppClass]
internal struct sGPIODescription
{
    private int value;
}

[StructLayout(LayoutKind.Sequential, Size = 36)]
[NativeCppClass]
[UnsafeValueType]
internal struct sIMUData
{
    private int value;
}

[StructLayout(LayoutKind.Sequential, Size = 268)]
[UnsafeValueType]
[NativeCppClass]
internal struct sIMUDescription
{
    private int value;
}

/// <summary>
/// These are only ever reached through a pointer from native code, so no size is stated for them.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
[NativeCppClass]
internal struct sFrameOfMocapData
{
    private int value;
}

/// <summary>
/// With no Size set, sizeof for these types is 4 bytes; in the code shown they appear only as
/// pointer parameters of the callback delegates.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
[NativeCppClass]
internal struct sPacket
{
    private int value;
}

[StructLayout(LayoutKind.Sequential)]
[NativeCppClass]
internal struct sNatNetDiscoveredServer
{
    private int value;
}

namespace std
{
    /// <summary>
    /// The std namespace matches the C++ namespace of the type, and its size is fixed at 24 bytes
    /// like the other opaque structs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    [NativeCppClass]
    internal struct exception
    {
        private long value;
    }
}
