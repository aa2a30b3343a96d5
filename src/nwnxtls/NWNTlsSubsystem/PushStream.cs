/*
 * An in-memory Stream that serves as an SslStream's transport. Bytes the SslStream writes collect
 * in WriteData until the owner pulls them with PullWrittenData. Bytes the owner receives are
 * pushed in with PushReadData, which fills pending asynchronous reads in queue order or parks the
 * rest in ReadData. Only the Begin/End read path works; synchronous Read, Seek and Length throw,
 * and writes complete inline. PullWrittenData and PushReadData must run on the thread that
 * constructed the stream, and Close fails every queued read with -1, which EndRead reports as 0
 * bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace NWN.TlsSubsystem
{
    class PushStream : Stream
    {
        /// <summary>
        /// Outbound bytes accepted by Write and waiting for PullWrittenData, guarded by locking the
        /// list itself.
        /// </summary>
        List<byte> WriteData = new List<byte>();
        /// <summary>
        /// Inbound bytes pushed while no read was pending. They are only touched under the
        /// AsyncReadQueue lock, and BeginRead drains them before queuing.
        /// </summary>
        List<byte> ReadData = new List<byte>();

        /// <summary>
        /// Pending reads in arrival order. Its lock also guards ReadData and makes the Shutdown
        /// checks in BeginRead and Close consistent.
        /// </summary>
        internal Queue<PushStreamAsyncResult> AsyncReadQueue = new Queue<PushStreamAsyncResult>();
        internal bool Shutdown;
        /// <summary>
        /// Captured when the stream is constructed; PullWrittenData and PushReadData throw if
        /// called from any other thread.
        /// </summary>
        internal int ThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotImplementedException();
        public override long Position { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

        public override void Flush()
        {
        }

        public override void Close()
        {
            // Assert that we are shutdown (and further operations are not possible.)
            Shutdown = true;

            // Cancel all asynchronous reads.
            TlsChannelManager.DebugPrint("PushStream.Close: Canceling asynchronous requests.");
            base.Close();
            lock (AsyncReadQueue)
            {
                while (AsyncReadQueue.Count > 0)
                {
                    PushStreamAsyncResult Ar = AsyncReadQueue.Dequeue();
                    // -1 marks a read ended by shutdown rather than by data; EndRead maps it to 0
                    // so the caller sees end of stream.
                    Ar.OperationResult = -1;
                    Ar.CompleteRequest(false);
                }
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotImplementedException();
        }

        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            if (Shutdown)
                throw new InvalidOperationException("Stream is shutdown.");

            PushStreamAsyncResult Ar = new PushStreamAsyncResult(state, callback, buffer, offset, count);
            bool CompleteSynchronously = false;
            lock (AsyncReadQueue)
            {
                // Checked again under the lock because Close may have set Shutdown between the
                // first check and taking the lock, which would leave this read queued with nobody
                // to complete it.
                if (Shutdown)
                    throw new InvalidOperationException("Stream is shutdown.");

                // Buffered bytes go to this read only when no earlier read is waiting, which keeps
                // reads in FIFO order. The read completes with whatever is buffered, even if that
                // is fewer bytes than asked: for count 4096 and 300 buffered bytes, CopySize is
                // 300, OperationResult becomes 300 and ReadData ends empty.
                if (AsyncReadQueue.Count == 0 && ReadData.Count > 0)
                {
                    // Move any possible data in the read buffer to the operation.
                    int CopySize = count;
                    if (CopySize > ReadData.Count)
                        CopySize = ReadData.Count;

                    ReadData.CopyTo(0, buffer, offset, CopySize);
                    ReadData.RemoveRange(0, CopySize);
                    Ar._Offset += CopySize;
                    Ar._Count -= CopySize;
                    Ar.OperationResult += CopySize;

                    CompleteSynchronously = true;
                }

                if (!CompleteSynchronously)
                    AsyncReadQueue.Enqueue(Ar);
            }

            TlsChannelManager.DebugPrint("PushStream.BeginRead: Processed read of {0} bytes with InlineCompletion {1}.", count, CompleteSynchronously);
            // Completion runs after the lock is released, so the callback runs on this thread
            // before BeginRead returns and can call back into the stream.
            if (CompleteSynchronously)
                Ar.CompleteRequest(true);

            return Ar;
        }

        public override int EndRead(IAsyncResult asyncResult)
        {
            PushStreamAsyncResult Ar = (PushStreamAsyncResult)asyncResult;

            // A still-pending read blocks on the wait handle until PushReadData or Close completes
            // it.
            if (!Ar.IsCompleted)
            {
                Ar.AsyncWaitHandle.WaitOne();

                if (!Ar.IsCompleted)
                    throw new InvalidOperationException("ReadPacket completion event signaled but no read data available");
            }

            int BytesRead = Ar.OperationResult;
            TlsChannelManager.DebugPrint("PushStream.EndRead: Read operation completed with OperationalResult {0}.", BytesRead);
            if (BytesRead == -1)
                return 0;
            return BytesRead;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotImplementedException();
        }

        public override void SetLength(long value)
        {
            throw new NotImplementedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Bytes only join WriteData here; nothing reaches the peer until the owner calls
            // PullWrittenData.
            if (Shutdown)
                throw new InvalidOperationException("Stream is shutdown.");
            if (count == 0)
                throw new InvalidOperationException("Write of 0 bytes is not permitted.");

            lock (WriteData)
                WriteData.AddRange(new ArraySegment<byte>(buffer, offset, count));

            TlsChannelManager.DebugPrint("PushStream.Write: Queued {0} bytes of write data.", count);
        }

        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            if (Shutdown)
                throw new InvalidOperationException("Stream is shutdown.");
            if (count == 0)
                throw new InvalidOperationException("Write of 0 bytes is not permitted.");

            PushStreamAsyncResult Ar = new PushStreamAsyncResult(state, callback, buffer, offset, count);
            TlsChannelManager.DebugPrint("PushStream.BeginWrite: Handling synchronous BeginWrite.");

            // The data is buffered inline, so the request completes synchronously, with its
            // callback run before BeginWrite returns and OperationResult left at 0.
            Write(buffer, offset, count);
            Ar.OperationResult = 0;
            Ar.CompleteRequest(true);
            return Ar;
        }

        public override void EndWrite(IAsyncResult asyncResult)
        {
            PushStreamAsyncResult Ar = (PushStreamAsyncResult)asyncResult;

            if (!Ar.IsCompleted)
            {
                Ar.AsyncWaitHandle.WaitOne();

                if (!Ar.IsCompleted)
                    throw new InvalidOperationException("WritePacket completion event signaled but no read data available");
            }
            TlsChannelManager.DebugPrint("PushStream.EndWrite: Write completion invoked.");
        }

        public int PullWrittenData(byte[] buffer, int offset, int count)
        {
            if (System.Threading.Thread.CurrentThread.ManagedThreadId != ThreadId)
                throw new InvalidOperationException("PushStream invoked on incorrect thread.");

            lock (WriteData)
            {
                // Returns up to count bytes from the front of WriteData: with 10000 bytes buffered
                // and count 4096, 4096 are copied and 5904 remain. With nothing buffered it
                // returns 0.
                if (count > WriteData.Count)
                    count = WriteData.Count;
                if (count == 0)
                    return count;

                WriteData.CopyTo(0, buffer, offset, count);
                WriteData.RemoveRange(0, count);
            }
            if (count > 0)
                TlsChannelManager.DebugPrint("PushStream.PullWrittenData: Dequeued {0} bytes of write data.", count);
            return count;
        }

        public void PushReadData(byte[] buffer, int offset, int count)
        {
            if (System.Threading.Thread.CurrentThread.ManagedThreadId != ThreadId)
                throw new InvalidOperationException("PushStream invoked on incorrect thread.");
            if (count == 0)
                return;

            lock (AsyncReadQueue)
            {
                // Queued reads are filled front to back: with two 100-byte reads queued and 150
                // bytes pushed, the first gets 100 and completes, and the second gets 50 and
                // completes too because the input ran out, leaving nothing for ReadData.
                while (AsyncReadQueue.Count > 0)
                {
                    // Complete the request.
                    PushStreamAsyncResult Ar = AsyncReadQueue.Peek();

                    int CopySize = count;
                    if (CopySize > Ar._Count)
                        CopySize = Ar._Count;

                    ((ICollection<byte>)new ArraySegment<byte>(buffer, offset, CopySize)).CopyTo(Ar._Buffer, Ar._Offset);

                    Ar._Offset += CopySize;
                    Ar._Count -= CopySize;
                    Ar.OperationResult += CopySize;

                    offset += CopySize;
                    count -= CopySize;

                    // A read completes once its buffer is full or this push is exhausted, so it
                    // can finish short. Under shutdown it reports -1 even if bytes were copied,
                    // and it is still at the head of the queue while its callback runs.
                    if (Ar._Count == 0 || count == 0)
                    {
                        if (Shutdown)
                            Ar.OperationResult = -1;
                        Ar.CompleteRequest(false);
                        AsyncReadQueue.Dequeue();
                    }

                    if (count == 0)
                        return;
                }

                // Reached only after every queued read has been completed and bytes remain; they
                // wait here for the next BeginRead.
                ReadData.AddRange(new ArraySegment<byte>(buffer, offset, count));
            }

            if (count > 0)
                TlsChannelManager.DebugPrint("PushStream.PushReadData: Queued {0} bytes of read data.", count);
        }

        /// <summary>
        /// IAsyncResult that carries the caller's buffer window: _Offset and _Count advance as
        /// bytes are copied in, and OperationResult accumulates the count delivered.
        /// </summary>
        internal class PushStreamAsyncResult : IAsyncResult
        {
            public object AsyncState
            {
                get
                {
                    return _AsyncState;
                }
            }
            public System.Threading.WaitHandle AsyncWaitHandle
            {
                get
                {
                    // The event is created lazily with a double check under _CompletionLock,
                    // initialized to IsCompleted, so a handle made after completion is already
                    // signaled. CompleteRequest sets it under the same lock, so no completion is
                    // missed.
                    if (_AsyncWaitHandle != null)
                        return _AsyncWaitHandle;
                    lock (_CompletionLock)
                    {
                        if (_AsyncWaitHandle != null)
                            return _AsyncWaitHandle;
                        _AsyncWaitHandle = new System.Threading.ManualResetEvent(IsCompleted);
                    }
                    return _AsyncWaitHandle;
                }
            }
            public bool CompletedSynchronously
            {
                get
                {
                    return _CompletedSynchronously;
                }
            }
            public bool IsCompleted
            {
                get
                {
                    // The barrier makes a completion written on another thread visible to this
                    // read.
                    System.Threading.Thread.MemoryBarrier();
                    return _IsCompleted;
                }
            }
            public int OperationResult
            {
                get;
                set;
            }

            internal PushStreamAsyncResult(object state, AsyncCallback callback, byte[] buffer, int offset, int count)
            {
                _AsyncState = state;
                _AsyncWaitHandle = null;
                _CompletedSynchronously = false;
                _IsCompleted = false;
                _callback = callback;
                _CompletionLock = 0;
                _Buffer = buffer;
                _Offset = offset;
                _Count = count;
                OperationResult = 0;
            }

            internal void CompleteRequest(bool InlineCompletion)
            {
                lock (_CompletionLock)
                {
                    _CompletedSynchronously = InlineCompletion;
                    _IsCompleted = true;
                    if (_AsyncWaitHandle != null)
                        _AsyncWaitHandle.Set();
                }
                // The callback is invoked unconditionally outside the lock, so every request needs
                // a non-null callback; the PushStream methods pass theirs through unchanged.
                _callback(this);
                TlsChannelManager.DebugPrint("PushStreamAsyncResult.CompleteRequest: Completed request with InlineCompletion {0}.", InlineCompletion);
            }

            internal object _AsyncState;
            internal System.Threading.ManualResetEvent _AsyncWaitHandle;
            internal bool _CompletedSynchronously;
            internal bool _IsCompleted;
            internal AsyncCallback _callback;
            internal object _CompletionLock;

            internal byte[] _Buffer;
            internal int _Offset;
            internal int _Count;
        }
    }
}
