/*
 * Stand-in for the Unity engine's collection pool: Get hands out a cleared collection and the
 * returned handle gives it back to the pool when disposed.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine.Pool
{
    public struct PooledObject<T> : IDisposable where T : class
    {
        private readonly T value;
        private readonly Action<T> release;

        internal PooledObject(T value, Action<T> release) { this.value = value; this.release = release; }

        public void Dispose() => release(value);
    }

    public static class CollectionPool<TCollection, TItem> where TCollection : class, ICollection<TItem>, new()
    {
        private static readonly Stack<TCollection> Free = new Stack<TCollection>();

        public static TCollection Get() => Free.Count > 0 ? Free.Pop() : new TCollection();

        public static PooledObject<TCollection> Get(out TCollection value) => new PooledObject<TCollection>(value = Get(), Release);

        public static void Release(TCollection collection)
        {
            collection.Clear();
            Free.Push(collection);
        }
    }
}
