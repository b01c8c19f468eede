using System;

namespace CacheServerShared
{
    /// <summary>
    /// Wraps a raw native value U in the managed class T. The wrapper converts to the raw value
    /// implicitly; a raw value converts to a new T explicitly.
    /// </summary>
    public abstract class NativeType<T, U> where T : NativeType<T, U>, new()
    {
        private U value;

        /// <summary>
        /// True when this wrapper was made from a raw value handed out by native code.
        /// </summary>
        protected bool IsNative { get; private set; }

        public static implicit operator U(NativeType<T, U> wrapper)
        {
            return wrapper.value;
        }

        public static explicit operator NativeType<T, U>(U value)
        {
            return new T { value = value, IsNative = true };
        }
    }

    /// <summary>
    /// A 64-bit host handle.
    /// </summary>
    public abstract class Native64BitHandle<T> : NativeType<T, UInt64> where T : Native64BitHandle<T>, new()
    {
    }

    /// <summary>
    /// A native pointer.
    /// </summary>
    public abstract class NativePtr<T> : NativeType<T, IntPtr> where T : NativePtr<T>, new()
    {
    }
}
