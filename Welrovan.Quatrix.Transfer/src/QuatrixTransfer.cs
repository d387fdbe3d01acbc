/*
 * Runs a bounded number of transfers at once: items wait in a FIFO queue, move into an in-transfer
 * set when started, and each runs on its own thread. Start raises Started, then calls MoveNext
 * until it returns false, which happens once the set reaches MaxThreadsCount or the queue is
 * empty. OnFinish removes a finished item and pulls the next one, or raises Finished when both
 * collections are empty. One recursive reader-writer lock guards both collections.
 */
using System;
using System.Collections.Generic;
using System.Threading;


namespace Welrovan.Quatrix.Transfer
{
    public abstract partial class QuatrixTransfer<T> where T : class, IQuatrixTransfer
    {

        public event EventHandler Started;
        public event EventHandler Finished;

        public const int DEFAULT_CHUNK_SIZE = 4000000;

        /// <summary>
        /// Taken from Settings as twice the processor count, for example 8 on a four-core machine.
        /// </summary>
        public int MaxThreadsCount { get; private set; }

        public virtual bool InProcess
        {
            get
            {
                locker.EnterUpgradeableReadLock();
                try
                {
                    return inTransfer.Count > 0;
                }
                finally { locker.ExitUpgradeableReadLock(); }
            }
        }

        /// <summary>
        /// Exposes the live collections themselves; enumeration is covered by the lock only if the
        /// caller takes it.
        /// </summary>
        public IEnumerable<T> ForTransfer { get { return forTransfer; } }

        public IEnumerable<T> InTransfer { get { return inTransfer; } }


        protected readonly HashSet<T> inTransfer = new HashSet<T>();

        protected readonly Queue<T> forTransfer = new Queue<T>();

        protected readonly ReaderWriterLockSlim locker = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        protected QuatrixTransfer()
        {
            MaxThreadsCount = Settings.MAX_UPLOAD_COUNT;
        }


        public virtual void Add(T item)
        {
            locker.EnterWriteLock();
            try
            {
                forTransfer.Enqueue(item);
            }
            finally { locker.ExitWriteLock(); }
        }

        public void Start()
        {
            if (InProcess)
                return;
            OnStart();
            // Each MoveNext starts at most one item. Example: with MaxThreadsCount 8 and 20 ready
            // queued items, eight calls start eight threads and the ninth returns false.
            do { } while (MoveNext());
        }

        protected virtual void OnStart()
        {
            if (Started != null)
                Started(this, new EventArgs());
        }

        protected abstract bool IsItemReady(T item);

        protected abstract void FileNotAddedToTransfer(T item);

        protected virtual bool MoveNext()
        {
            T item = default(T);
            try
            {
                locker.EnterWriteLock();
                if (inTransfer.Count >= MaxThreadsCount)
                    return false;
                if (forTransfer.Count == 0)
                    return false;

                item = forTransfer.Dequeue();
                // An item that is not ready is dequeued and dropped, not requeued; returning
                // HasWorker lets Start's loop move on.
                if(IsItemReady(item) == false)
                    return HasWorker();
                if (inTransfer.Add(item) == false)
                {
                    FileNotAddedToTransfer(item);
                    return HasWorker();
                }
            }
            finally { locker.ExitWriteLock(); }
            // Runs outside the write lock, so starting the worker does not hold up other threads'
            // access to the collections.
            OnItemStart(item);
            return HasWorker();
        }

        protected  bool MoveNext(Queue<T> items) {
            T item = default(T);
            try
            {
                locker.EnterWriteLock();
                if (inTransfer.Count >= MaxThreadsCount)
                    return false;
                if (items.Count == 0)
                    return false;

                item = items.Dequeue();
                if (IsItemReady(item) == false)
                    return HasWorker();
                if (inTransfer.Add(item) == false)
                {
                    FileNotAddedToTransfer(item);
                    return HasWorker();
                }
            }
            finally { locker.ExitWriteLock(); }
            OnItemStart(item);
            return HasWorker();
        }

        protected virtual void OnFinish(T item)
        {
            try
            {
                locker.EnterWriteLock();
                if (Remove(item))
                    HasWorker();
                // Also reached while items are still in transfer with an empty queue, in which
                // case MoveNext returns false without starting anything.
                if (inTransfer.Count > 0 || forTransfer.Count > 0)
                {
                    // Released before MoveNext, which takes the lock itself; the finally then
                    // skips the exit because IsWriteLockHeld is false.
                    locker.ExitWriteLock();
                    MoveNext();
                }
                else if(Finished != null) {
                    Debug.Logger.Debug(Settings.APP_LOG_NAME, "all transfers are finished");
                    Finished(this, new EventArgs());
                }
            }
            finally
            {
                if (locker.IsWriteLockHeld)
                    locker.ExitWriteLock();
            }
        }
        
        protected virtual bool Remove(T item)
        {
            return inTransfer.Remove(item);
        }
        
        protected virtual void OnError(T item, Exception ex)
        {
            // Base behavior rethrows; the uploader overrides this to log instead.
            throw ex;
        }
        
        protected virtual bool HasWorker() { return true; }

        protected virtual void OnItemStart(T item) 
        {
            var thread = new Thread(new ParameterizedThreadStart(SafeExecute));
            thread.Start(item);
        }
    }
}
