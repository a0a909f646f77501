using System;
using System.Runtime.InteropServices;
using DorlaTor.Core.Extensions;
using Xunit;

namespace DorlaTor.Tests.Core
{
    public class COMHelperTests
    {
        [ComVisible(true), Guid("5d0c6b1e-3f7a-4c52-9a41-2b8e0f6c7d13"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IAnswer { int Get(); }

        [ComVisible(true), Guid("8a1f4e27-6c3b-4d90-b5e2-7f0a9c4d1e68"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface INotImplemented { }

        [ComVisible(true)]
        public class Answer : IAnswer { public int Get() => 42; }

        private static int RefCount(IntPtr unknown)
        {
            Marshal.AddRef(unknown);
            return Marshal.Release(unknown);
        }

        [Fact]
        public void QueryInterfaceLeavesNoReferenceBehindWhetherItSucceedsOrFails()
        {
            var source = new Answer();
            var unknown = Marshal.GetIUnknownForObject(source);
            var before = RefCount(unknown);

            Assert.Equal(42, COMHelper.QueryInterface<IAnswer>(source).Get());
            Assert.Throws<COMException>(() => COMHelper.QueryInterface<INotImplemented>(source));

            Assert.Equal(before, RefCount(unknown));
            Marshal.Release(unknown);
        }
    }
}
