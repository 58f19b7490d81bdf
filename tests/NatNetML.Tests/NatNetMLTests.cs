/*
 * Uses xUnit to check three areas of NatNetML. First, description objects of every kind can share
 * one DataDescriptor list and be read back by type. Second, enum codes, a frame-ready callback and
 * native structure sizes match what native code receives. Third, the module support types format
 * and serialize their exceptions and run unload handlers in reverse order. The serialization
 * constructor and the unload method are not public, so the tests reach them by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using CrtImplementationDetails;
using Xunit;

namespace NatNetML.Tests
{
    public class SceneDescriptionTests
    {
        [Fact]
        public void DescriptionsOfEveryKindAreHeldAndReadBackByKind()
        {
            // The body has two markers, so flattening their coordinates gives six values to
            // compare.
            var body = new RigidBody { Name = "Body", ID = 3, nMarkers = 2, MarkerPositions = new[] { new Marker { x = 1, y = 2, z = 3 }, new Marker { x = 4, y = 5, z = 6 } } };
            var scene = new List<DataDescriptor>
            {
                new Camera { Name = "Cam" }, new MarkerSet { Name = "Set" }, body, new Skeleton { Name = "Skel", RigidBodies = new[] { body } },
                new MarkerDescriptor { Name = "M" }, new AssetDescriptor { Name = "A" }, new ForcePlate { Serial = "FP" }, new Device { Name = "D" }
            };

            // Assert.Equal compares the sequences element by element, so each object must keep its
            // own runtime type and the list must keep insertion order.
            Assert.Equal(new[] { typeof(Camera), typeof(MarkerSet), typeof(RigidBody), typeof(Skeleton), typeof(MarkerDescriptor), typeof(AssetDescriptor), typeof(ForcePlate), typeof(Device) },
                scene.Select(d => d.GetType()));
            var read = scene.OfType<RigidBody>().Single();
            Assert.Equal(3, read.ID);
            Assert.Equal(new[] { 1f, 2f, 3f, 4f, 5f, 6f }, read.MarkerPositions.SelectMany(m => new[] { m.x, m.y, m.z }));
            // Assert.Same checks reference identity: the skeleton must hold the very body object
            // that was added to the scene.
            Assert.Same(body, scene.OfType<Skeleton>().Single().RigidBodies[0]);
        }
    }

    /// <summary>
    /// The class is marked unsafe because the callback test uses raw pointers and an unmanaged
    /// function pointer.
    /// </summary>
    public unsafe class NativeInteropTests
    {
        [Fact]
        public void CodesHandedToNativeCodeKeepTheirNumbers()
        {
            Assert.Equal(0, (int)ConnectionType.Multicast);
            Assert.Equal(1, (int)ConnectionType.Unicast);
            var orders = (NATEulerOrder[])Enum.GetValues(typeof(NATEulerOrder));
            // Enum.GetValues returns the members sorted by value, so matching Range(0, 24) means
            // the orders run 0 through 23 with no gaps or duplicates; the spot checks fix which
            // names sit at 0, 12 and 23.
            Assert.Equal(Enumerable.Range(0, 24), orders.Select(o => (int)o));
            Assert.Equal(NATEulerOrder.NAT_XYZs, orders[0]);
            Assert.Equal(NATEulerOrder.NAT_ZYXr, orders[12]);
            Assert.Equal(NATEulerOrder.NAT_ZYZr, orders[23]);
        }

        [Fact]
        public void FrameReadyCallbackReceivesWhatNativeCodeHandsIt()
        {
            IntPtr seenFrame = IntPtr.Zero, seenUser = IntPtr.Zero;
            NativeCallback_FrameReady callback = (pFrame, pUser) => { seenFrame = (IntPtr)pFrame; seenUser = (IntPtr)pUser; };
            // Calling the delegate through a Cdecl function pointer makes it run the way native
            // code would call it, so the test sees the pointers as they arrive after marshalling.
            var call = (delegate* unmanaged[Cdecl]<sFrameOfMocapData*, void*, void>)Marshal.GetFunctionPointerForDelegate(callback);
            // frame is never filled in; only its address is passed and compared, never its
            // contents.
            sFrameOfMocapData frame;
            int userData = 7;

            call(&frame, &userData);
            // KeepAlive keeps the delegate alive until the call has returned; if it were collected
            // earlier, the function pointer would lead to a freed thunk.
            GC.KeepAlive(callback);

            Assert.Equal((IntPtr)(&frame), seenFrame);
            Assert.Equal((IntPtr)(&userData), seenUser);
        }

        [Theory]
        [InlineData(typeof(EHExceptionRecord), 64)]
        [InlineData(typeof(ICLRRuntimeHost), 8)]
        [InlineData(typeof(ICorRuntimeHost), 8)]
        [InlineData(typeof(IUnknown), 8)]
        [InlineData(typeof(_EXCEPTION_POINTERS), 16)]
        [InlineData(typeof(_GUID), 16)]
        [InlineData(typeof(__s_GUID), 16)]
        [InlineData(typeof(__std_exception_data), 16)]
        [InlineData(typeof(_s__RTTIBaseClassDescriptor), 36)]
        [InlineData(typeof(_s__RTTIClassHierarchyDescriptor), 20)]
        [InlineData(typeof(_s__RTTICompleteObjectLocator2), 36)]
        [InlineData(typeof(sAnchorDescription), 272)]
        [InlineData(typeof(sGPIOData), 40)]
        [InlineData(typeof(sGPIODescription), 4360)]
        [InlineData(typeof(sIMUData), 36)]
        [InlineData(typeof(sIMUDescription), 268)]
        [InlineData(typeof(std.exception), 24)]
        public void NativeStorageHasItsStatedSize(Type storage, int size)
        {
            // Marshal.SizeOf returns the unmanaged size after marshalling, which is the layout
            // native code sees, not the managed object size.
            Assert.Equal(size, Marshal.SizeOf(storage));
        }
    }

    public class ModuleSupportTests
    {
        [Fact]
        public void FailureTextHoldsEachExceptionBetweenItsMarkers()
        {
            // Both inner exceptions are supplied, so each can be found between its own start and
            // end markers.
            string text = new ModuleLoadExceptionHandlerException("load failed", new InvalidOperationException("primary"), new ArgumentException("nested")).ToString();
            Assert.Contains(typeof(ModuleLoadExceptionHandlerException).FullName + ": load failed", text);
            Assert.Contains("--- Start of primary exception ---\nSystem.InvalidOperationException: primary\n--- End of primary exception ---", text);
            Assert.Contains("--- Start of nested exception ---\nSystem.ArgumentException: nested\n--- End of nested exception ---", text);

            // When both exceptions are null, the markers still appear, with an empty line between
            // them.
            string bare = new ModuleLoadExceptionHandlerException("bare", null, null).ToString();
            Assert.Contains("--- Start of primary exception ---\n\n--- End of primary exception ---", bare);
            Assert.Contains("--- Start of nested exception ---\n\n--- End of nested exception ---", bare);
        }

#pragma warning disable SYSLIB0050, SYSLIB0051 // the file's own formatter-based serialization is what is tested
        [Fact]
        public void SerializationKeepsTheNestedException()
        {
            var nested = new ArgumentException("nested");
            // GetObjectData fills info directly, so the round trip needs no formatter or stream.
            var info = new SerializationInfo(typeof(ModuleLoadExceptionHandlerException), new FormatterConverter());
            var context = new StreamingContext(StreamingContextStates.All);
            new ModuleLoadExceptionHandlerException("load failed", null, nested).GetObjectData(info, context);

            // The serialization constructor is non-public, so it is found by reflection using its
            // exact parameter types.
            var copy = (ModuleLoadExceptionHandlerException)typeof(ModuleLoadExceptionHandlerException)
                .GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, new[] { typeof(SerializationInfo), typeof(StreamingContext) })
                .Invoke(new object[] { info, context });

            Assert.Equal("load failed", copy.Message);
            // Same rather than Equal: the very nested exception object must come back out of the
            // SerializationInfo.
            Assert.Same(nested, copy.NestedException);
        }
#pragma warning restore SYSLIB0050, SYSLIB0051

        [Fact]
        public void UnloadRunsHandlersLastAddedFirst()
        {
            var ran = new List<string>();
            // _ModuleUninitializer is read from a static member, so both handlers go onto one
            // shared instance.
            ModuleUninitializer._ModuleUninitializer.AddHandler((s, e) => ran.Add("first"));
            ModuleUninitializer._ModuleUninitializer.AddHandler((s, e) => ran.Add("second"));

            // The unload method is invoked directly with a null sender, so the registered handlers
            // run without any domain actually unloading.
            typeof(ModuleUninitializer).GetMethod("SingletonDomainUnload", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(ModuleUninitializer._ModuleUninitializer, new object[] { null, EventArgs.Empty });

            // The expected order reverses the order of registration: the handler added last must
            // run first.
            Assert.Equal(new[] { "second", "first" }, ran);
        }
    }
}
