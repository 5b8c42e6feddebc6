using System.Runtime.CompilerServices;
using System.Text;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Keeps at most one StringBuilder per thread. Acquire takes it out of the cache, so a nested
    /// Acquire on the same thread gets a new instance instead of sharing one. The internal GetLocal
    /// overloads leave the cached instance in place, so a GetLocal caller must not call back into
    /// anything that uses the cache before releasing.
    /// </summary>
    public static class ThreadStaticStringBuilder
    {
        public const int DefaultCapacity = 32;
        /// <summary>
        /// Builders whose capacity grew beyond this are not kept, so one large string does not pin
        /// a large buffer to the thread for its lifetime.
        /// </summary>
        public const int MaxCachedCapacity = 512;

        /// <summary>
        /// ThreadStatic gives each thread its own slot, so no locking is needed. The field
        /// initializer runs only once, which is why the field is left null and created lazily.
        /// </summary>
        [System.ThreadStatic]
        private static StringBuilder CachedInstance;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static StringBuilder GetLocal()
        {
            // The cache stays set, so two GetLocal calls on one thread before a release return the
            // same builder.
            var tmp = CachedInstance;
            // With an empty cache a new builder is returned but not stored; it is cached only by
            // ReleaseLocal.
            if(tmp == null)
            	return new StringBuilder("", 0, 0, DefaultCapacity);

            // Setting Length to 0 clears the contents but keeps the allocated capacity, which is
            // what makes reuse cheap.
            tmp.Length = 0;
            return tmp;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static StringBuilder GetLocal(string value)
        {
            var tmp = CachedInstance;
            if(tmp == null)
            	return new StringBuilder(value, 0, value.Length, value.Length);

            tmp.Length = 0;
            tmp.Append(value);
            return tmp;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static StringBuilder GetLocal(int capacity)
        {
            var tmp = CachedInstance;
            // The capacity argument only affects a newly created builder; a cached builder keeps
            // whatever capacity it already has.
            if(tmp == null)
            	return new StringBuilder("", 0, 0, capacity);

            tmp.Length = 0;
            return tmp;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static StringBuilder GetLocal(string value, int capacity)
        {
            var tmp = CachedInstance;
            // Throws if capacity is less than value.Length, as the StringBuilder constructor
            // requires.
            if(tmp == null)
            	return new StringBuilder(value, 0, value.Length, capacity);

            tmp.Length = 0;
            tmp.Append(value);
            return tmp;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void ReleaseLocal(StringBuilder sb)
        {
            // Unlike Release, an oversized builder also clears the cache, so the next GetLocal
            // starts with a fresh builder.
            if (sb.Capacity <= MaxCachedCapacity)
                CachedInstance = sb;
            else
                CachedInstance = null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static string ReleaseLocalToString(StringBuilder sb)
        {
            if (sb.Capacity <= MaxCachedCapacity)
                CachedInstance = sb;
            else
                CachedInstance = null;
            // ToString copies the contents, so the returned string is unaffected when the builder
            // is reused later.
            return sb.ToString();
        }

        /// <summary>
        /// Acquires a non-allocating <see cref="StringBuilder"/>.
        /// The StringBuilder is cached per-thread.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static StringBuilder Acquire()
        {
            var tmp = CachedInstance;
            if (tmp == null)
                return new StringBuilder("", 0, 0, DefaultCapacity);
            // Clearing the slot while the builder is out stops a nested Acquire on the same thread
            // from getting the same instance.
            CachedInstance = null;
            tmp.Length = 0;
            return tmp;
        }

        /// <summary>
        /// Acquires a non-allocating <see cref="StringBuilder"/> with a starting sub-string.
        /// The StringBuilder is cached per-thread.
        /// </summary>
        /// <param name="value">The starting sub-string, this cannot be null.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static StringBuilder Acquire(string value)
        {
            var tmp = CachedInstance;
            if (tmp == null)
                return new StringBuilder(value, 0, value.Length, value.Length);
            CachedInstance = null;
            tmp.Length = 0;
            tmp.Append(value);
            return tmp;
        }

        /// <summary>
        /// Acquires a non-allocating <see cref="StringBuilder"/> with the specified capacity.
        /// The StringBuilder is cached per-thread.
        /// Warning: if the capacity is greater than MaxCachedCapacity then the StringBuilder will not be cached.
        /// </summary>
        /// <param name="capacity">The maximum number of characters the StringBuilder can hold.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static StringBuilder Acquire(int capacity)
        {
            var tmp = CachedInstance;
            if (tmp == null)
                return new StringBuilder("", 0, 0, capacity);
            CachedInstance = null;
            tmp.Length = 0;
            return tmp;
        }

        /// <summary>
        /// Acquires a non-allocating <see cref="StringBuilder"/> with the specified capacity and sub-string.
        /// The StringBuilder is cached per-thread.
        /// Warning: the value capacity must be greater or equal to the value length.
        /// Warning: if the capacity is greater than MaxCachedCapacity then the StringBuilder will not be cached.
        /// </summary>
        /// <param name="value">The starting sub-string, this cannot be null.</param>
        /// <param name="capacity">The maximum number of characters the StringBuilder can hold.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static StringBuilder Acquire(string value, int capacity)
        {
            var tmp = CachedInstance;
            if (tmp == null)
                return new StringBuilder(value, 0, value.Length, capacity);
            CachedInstance = null;
            tmp.Length = 0;
            tmp.Append(value);
            return tmp;
        }

        /// <summary>
        /// Releases the acquired StringBuilder to the cache.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Release(StringBuilder sb)
        {
            // An oversized builder is dropped and the cache stays empty. Releasing the same
            // builder twice, or using it after release, lets two callers share one buffer.
            if (sb.Capacity <= MaxCachedCapacity)
                CachedInstance = sb;
        }

        /// <summary>
        /// Releases the acquired StringBuilder to the cache and produce the ToString.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string ReleaseToString(StringBuilder sb)
        {
            if (sb.Capacity <= MaxCachedCapacity)
                CachedInstance = sb;
            // The builder goes back into the cache before ToString runs. This is fine only because
            // nothing on this thread can acquire it between the two steps.
            return sb.ToString();
        }

        /// <summary>
        /// Drops the current thread's cached builder so the GC can reclaim it.
        /// </summary>
        internal static void Clear()
        {
            CachedInstance = null;
        }
    }
}
