/*
 * Hands out fixed-size byte segments carved from one large preallocated array, so buffers can be
 * reused without a new allocation per use. Segment size and segment count are process-wide statics
 * that may each be set once, and only before the first pool is built. The constructor fills in
 * defaults for any value still at zero, then splits the block into offsets held in a concurrent
 * bag. Acquire takes a free offset or, when none is left, falls back to a fresh standalone array.
 * Release returns only segments that point into the shared block.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Obrotro.Networking.WebSocket.Core
{
    public static class StaticArraySegmentPool
    {
        /// <summary>
        /// Shared pool, created the first time this class is touched. Once it exists,
        /// SegmentByteSize and SegmentsCount can no longer be set, because its constructor has
        /// already written their defaults.
        /// </summary>
        [SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes")]
        public static readonly ArraySegmentPool Instance = new ArraySegmentPool();
    }

    public sealed class ArraySegmentPool
    {
        public static int DefaultSegmentByteSize
        {
            get
            {
                return 4096;
            }
        }

        public static int LowestSegmentByteSize
        {
            get
            {
                return 32;
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity")]
        public static int SegmentByteSize
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return s_segmentByteSize;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                // Zero means not yet chosen, so a second set throws. A set made after any pool was
                // constructed also throws, since the constructor has already stored the default.
                if (s_segmentByteSize != 0)
                {
                    throw new InvalidOperationException(nameof(ArraySegmentPool) + "." + nameof(SegmentByteSize) + " can only be changed once before using the library for anything else.");
                }

                // The value is range-checked before anything is stored, so a rejected set leaves
                // the size still unset and settable.
                if (value < LowestSegmentByteSize)
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }

                s_segmentByteSize = value;
            }
        }

        public static int DefaultSegmentsCount
        {
            get
            {
                return 1024;
            }
        }

        public static int LowestSegmentsCount
        {
            get
            {
                return 16;
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity")]
        public static int SegmentsCount
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return s_segmentsCount;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                // Same once-only rule as SegmentByteSize, with a floor of LowestSegmentsCount and
                // no store on a rejected value.
                if (s_segmentsCount != 0)
                {
                    throw new InvalidOperationException(nameof(ArraySegmentPool) + "." + nameof(SegmentsCount) + " can only be changed once before using the library for anything else.");
                }

                if (value < LowestSegmentsCount)
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }

                s_segmentsCount = value;
            }
        }

        /// <summary>
        /// Counts only free offsets in the shared block. Fallback arrays handed out by Acquire are
        /// never counted, so this can read zero while Acquire still succeeds.
        /// </summary>
        public int AvailableSegments
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_freeOffsets.Count;
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity")]
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "byte")]
        internal ArraySegmentPool()
        {
            if (s_segmentByteSize == 0)
            {
                s_segmentByteSize = DefaultSegmentByteSize;
            }

            if (s_segmentsCount == 0)
            {
                s_segmentsCount = DefaultSegmentsCount;
            }

            // With the defaults this allocates 1024 * 4096 = 4,194,304 bytes once. Segment i
            // starts at i * 4096, so the bag is seeded with offsets 0, 4096, 8192 and so on up to
            // 4,190,208.
            m_bytesBlock = new byte[s_segmentsCount * s_segmentByteSize];
            m_freeOffsets = new ConcurrentBag<int>();

            for (var index = 0; index < s_segmentsCount; ++index)
            {
                m_freeOffsets.Add(index * s_segmentByteSize);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "0#")]
        public void Acquire(out ArraySegment<byte> segment)
        {
            // ConcurrentBag lets many threads take offsets at once. A taken offset belongs to the
            // caller until it is passed back to Release.
            if (m_freeOffsets.TryTake(out int offset))
            {
                segment = new ArraySegment<byte>(m_bytesBlock, offset, s_segmentByteSize);
            }
            else
            {
                // Pool exhausted: the caller gets a private array of the same size, which Release
                // recognizes as foreign and drops.
                segment = new ArraySegment<byte>(new byte[s_segmentByteSize]);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [SuppressMessage("Microsoft.Design", "CA1045:DoNotPassTypesByReference", MessageId = "0#")]
        public void Release(ref ArraySegment<byte> segment)
        {
            // Ownership is decided by comparing references to the backing array. Only the offset
            // is stored, because every pooled segment has the same length.
            if (segment.Array == m_bytesBlock)
            {
                m_freeOffsets.Add(segment.Offset);
            }
        }

        /// <summary>
        /// Offsets into m_bytesBlock that are not currently handed out.
        /// </summary>
        private readonly ConcurrentBag<int> m_freeOffsets;
        private readonly byte[] m_bytesBlock;

        private static int s_segmentByteSize;
        private static int s_segmentsCount;
    }
}
