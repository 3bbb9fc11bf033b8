using System;
using System.Threading;

namespace McfSdkLib.Support
{
    /// <summary>
    /// A fixed ring of preallocated slots between one writer and one reader (the file transfer runners).
    /// Acquire*Buffer waits up to the time-out for a slot and returns a reference to it (the writer may fill
    /// the slot's object or put another object in it); on time-out it returns a reference to a null slot.
    /// Release*Buffer hands the acquired slot over to the other side, and does nothing when no slot is held.
    /// A slot is given a fresh T when the reader releases it, so a writer never sees the previous contents.
    /// </summary>
    internal class RingBuffer<T> where T : class, new()
    {
        private readonly T[] slots;
        private readonly SemaphoreSlim freeSlots;
        private readonly SemaphoreSlim filledSlots;
        private int writeIndex;
        private int readIndex;
        private volatile bool writeHeld;
        private volatile bool readHeld;
        private T timedOut;

        internal RingBuffer(int capacity)
        {
            if (capacity <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity));
            }

            slots = new T[capacity];
            for (int i = 0; i < capacity; i++)
            {
                slots[i] = new T();
            }

            freeSlots = new SemaphoreSlim(capacity, capacity);
            filledSlots = new SemaphoreSlim(0, capacity);
        }

        /// <param name="timeout">in milliseconds</param>
        internal ref T AcquireWriteBuffer(int timeout)
        {
            if (!writeHeld && freeSlots.Wait(timeout))
            {
                writeHeld = true;
                return ref slots[writeIndex];
            }

            return ref TimedOut();
        }

        internal void ReleaseWriteBuffer()
        {
            if (!writeHeld)
            {
                return;
            }

            writeHeld = false;
            writeIndex = (writeIndex + 1) % slots.Length;
            filledSlots.Release();
        }

        /// <param name="timeout">in milliseconds</param>
        internal ref T AcquireReadBuffer(int timeout)
        {
            if (!readHeld && filledSlots.Wait(timeout))
            {
                readHeld = true;
                return ref slots[readIndex];
            }

            return ref TimedOut();
        }

        internal void ReleaseReadBuffer()
        {
            if (!readHeld)
            {
                return;
            }

            readHeld = false;
            slots[readIndex] = new T();
            readIndex = (readIndex + 1) % slots.Length;
            freeSlots.Release();
        }

        private ref T TimedOut()
        {
            timedOut = null;
            return ref timedOut;
        }
    }
}
