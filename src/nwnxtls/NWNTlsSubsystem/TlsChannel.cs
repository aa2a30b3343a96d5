/*
 * Runs TLS without a socket by putting an SslStream over a PushStream. The owner feeds received
 * ciphertext with EnqueueTransportData and drains ciphertext to send with DequeueTransportData,
 * while plaintext enters through EnqueueApplicationData and leaves through DequeueApplicationData.
 * InitiateClientChannel or InitiateServerChannel starts the handshake, and the SslStream's
 * authenticate, read and write operations run as tasks whose continuations only call
 * TlsChannelManager.NotifyAsyncCompletion. The owner then calls DispatchEvents or
 * DequeueApplicationData to harvest finished tasks and post new ones, with at most one read and
 * one write in flight. Transport calls must come from the thread that constructed the channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace NWN.TlsSubsystem
{
    public class TlsChannel : IDisposable
    {
        public TlsChannel()
        {
        }

        public X509Certificate RemoteCertificate
        {
            get
            {
                // Reads through ApplicationStream, so it needs a channel that has been initiated.
                return ApplicationStream.RemoteCertificate;
            }
        }

        public bool IsAuthenticated
        {
            get
            {
                return ApplicationStream.IsAuthenticated;
            }
        }

        public bool ChannelError
        {
            get
            {
                return ChannelErrorSeen;
            }
        }

        public string TlsSecurityInfo
        {
            get
            {
                if (!IsAuthenticated)
                    return "Authenticated=0";

                // Grr, there's no way to convert this enum cleanly without totally breaking Visual Studio IntelliSense everywhere.
                string KeyExchangeDescription;
                // The value is switched on as an int so that the two listed codes get fixed names;
                // every other value falls back to the enum's ToString.
                switch ((int)ApplicationStream.KeyExchangeAlgorithm)
                {
                    case 0xAA05: // CALG_ECDH (from wincrypt.h)
                        KeyExchangeDescription = "CALG_ECDH";
                        break;
                    case 0xAE06: // CALG_ECDH_EPHEM
                        KeyExchangeDescription = "CALG_ECDH_EPHEM";
                        break;
                    default:
                        KeyExchangeDescription = ApplicationStream.KeyExchangeAlgorithm.ToString();
                        break;

                };

                return String.Format("Authenticated=1; TLSProtocol={0}; CipherAlgorithm={1}; CipherStrength={2}; KeyExchangeAlgorithm={3}; KeyExchangeStrength={4}; HashAlgorithm={5}; HashAlgorithmStrength={6}",
                    ApplicationStream.SslProtocol,
                    ApplicationStream.CipherAlgorithm,
                    ApplicationStream.CipherStrength,
                    KeyExchangeDescription,
                    ApplicationStream.KeyExchangeStrength,
                    ApplicationStream.HashAlgorithm,
                    ApplicationStream.HashStrength);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void EnqueueTransportData(byte[] buffer, int offset, int count)
        {
            // Pushed bytes first complete the SslStream's pending transport read, if any, and
            // otherwise wait in the PushStream.
            TransportStream.PushReadData(buffer, offset, count);
        }

        public int DequeueTransportData(byte[] buffer, int offset, int count)
        {
            // Returns the number of bytes copied, or 0 when the SslStream has produced nothing to
            // send.
            return TransportStream.PullWrittenData(buffer, offset, count);
        }

        public void EnqueueApplicationData(byte[] buffer, int offset, int count)
        {
            if (count == 0)
                throw new InvalidOperationException("Write of 0 bytes is not permitted.");

            // Ensure we aren't outstanding an SslStream.Write().
            if (ApplicationStreamWriteTask != null)
            {
                // Plaintext order is kept by queuing behind a pending write: 50 bytes arriving
                // mid-write are buffered, and a later 20-byte call after completion sees the
                // buffer non-empty, appends, and posts all 70 as one chunk.
                if (!ApplicationStreamWriteTask.IsCompleted)
                {
                    // We are writing, queue the data to the buffer to be
                    // written when the write operation completes.
                    TlsChannelManager.DebugPrint("TlsChannel.EnqueueApplicationData: Queued {0} bytes to ApplicationStreamWriteBuffer.", count);
                    // The bytes are copied into the list, so the caller's array is not referenced
                    // after return.
                    ApplicationStreamWriteBuffer.AddRange(new ArraySegment<byte>(buffer, offset, count));
                    return;
                }

                // We have write completion, process it.
                CompleteSslStreamWrite();
            }
            if (count == 0)
                return;

            // If we can't write or we still have outstanding write-buffer bytes,
            // add the application data to the write buffer, too.
            if (!ApplicationStream.CanWrite || ApplicationStreamWriteBuffer.Count > 0)
            {
                ApplicationStreamWriteBuffer.AddRange(new ArraySegment<byte>(buffer, offset, count));
                PostWriteToSslStreamIfAppropriate(null, 0, 0);
                TlsChannelManager.DebugPrint("TlsChannel.EnqueueApplicationData: Queued {0} bytes to ApplicationStreamWriteBuffer and considered write initiation.", count);
                return;
            }

            // Otherwise post to write from the pending application data directly.
            PostWriteToSslStreamIfAppropriate(buffer, offset, count);
            TlsChannelManager.DebugPrint("TlsChannel.EnqueueApplicationData: Directly wrote {0} bytes.", count);
        }

        public int DequeueApplicationData(byte[] buffer, int offset, int count)
        {
            int BytesDequeued = 0;
            bool LoopControl;
            // Loops because a harvested read can supply more bytes. With count 100 and 30
            // buffered, 30 are copied; if the read task has finished with 200 bytes, a new read is
            // posted and the next pass copies 70, returning 100 with 130 left. Without more data
            // it returns what it has, possibly 0.
            do
            {
                LoopControl = false;

                // If we have bytes in the application stream read buffer,
                if (ApplicationStreamReadBuffer.Count > 0)
                {
                    // Copy them to the application and return.
                    int CopySize = count;
                    if (CopySize > ApplicationStreamReadBuffer.Count)
                        CopySize = ApplicationStreamReadBuffer.Count;

                    ApplicationStreamReadBuffer.CopyTo(0, buffer, offset, CopySize);
                    ApplicationStreamReadBuffer.RemoveRange(0, CopySize);

                    count -= CopySize;
                    offset += CopySize;
                    BytesDequeued += CopySize;

                    TlsChannelManager.DebugPrint("TlsChannel.DequeueApplicationData: Dequeued {0} bytes from ApplicationStreamReadBuffer.", CopySize);
                    if (count == 0)
                        return BytesDequeued;
                }

                // Check for read result.
                if (ApplicationStreamReadTask != null)
                {
                    // If read has completed, force loop.
                    if (ApplicationStreamReadTask.IsCompleted)
                    {
                        LoopControl = true;
                        CompleteSslStreamRead();
                    }
                }
                // Keeps one read outstanding so that ciphertext pushed through
                // EnqueueTransportData gets decrypted. It reads ApplicationStream, so this method
                // needs an initiated channel.
                PostReadToSslStreamIfAppropriate();

                // If we forced the loop, run it again now.
            } while (LoopControl);

            return BytesDequeued;
        }

        public void InitiateClientChannel(string Hostname, RemoteCertificateValidationCallback CertificateCallback,
            uint TlsProtocols)
        {
            // We can only be in slot 0 (null).
            if (ApplicationStream != null)
                throw new InvalidOperationException("TLS channel already initialized.");

            // Bootstrap a new client-side SSL stream.
            ApplicationStream = new SslStream(TransportStream, true, CertificateCallback);

            // Ensure that we have not already authenticated.
            if (ApplicationStreamAuthenticateTask != null)
                throw new InvalidOperationException("Authentication already in progress.");

            // Create an authenticate task.
            Task AuthenticateTask;
            // 0 leaves protocol choice to SslStream; any other value is cast straight to
            // SslProtocols flags, with revocation checking off. The transport is left open on
            // SslStream disposal because Dispose closes it separately.
            if (TlsProtocols == 0)
                AuthenticateTask = ApplicationStream.AuthenticateAsClientAsync(Hostname);
            else
                AuthenticateTask = ApplicationStream.AuthenticateAsClientAsync(Hostname, null,
                    (SslProtocols)TlsProtocols, false);
            ApplicationStreamAuthenticateTask = AuthenticateTask;
            // The continuation only signals the manager; the result and any exception are
            // collected later in CheckSslStreamAuthenticateTaskCompletion.
            AuthenticateTask.ContinueWith(Tsk => NotifyAsyncCompletion());
        }

        public void InitiateServerChannel(X509Certificate2 Certificate, bool DisposeCertificate, uint TlsProtocols)
        {
            // We can only be in slot 0 (null).
            if (ApplicationStream != null)
                throw new InvalidOperationException("TLS channel already initialized.");

            // Validate the certificate we are using for TLS.
            if (!Certificate.HasPrivateKey)
            {
                // DisposeCertificate hands ownership of the certificate to this channel: it is
                // disposed on every early throw, and otherwise kept in AuthenticateCertificate
                // until Dispose.
                if (DisposeCertificate)
                    Certificate.Dispose();
                throw new InvalidOperationException("Certificate does not have a private key.");
            }

            // Ensure that we have not already authenticated.
            if (ApplicationStreamAuthenticateTask != null)
            {
                if (DisposeCertificate)
                    Certificate.Dispose();
                throw new InvalidOperationException("Authentication already in progress.");
            }

            // Bootstrap a new server-side SSL stream.
            try
            {
                ApplicationStream = new SslStream(TransportStream, true);
            }
            finally
            {
                // ApplicationStream can still be null here only if the SslStream constructor
                // threw, since a non-null stream was rejected above.
                if (ApplicationStream == null)
                {
                    if (DisposeCertificate)
                        Certificate.Dispose();
                }
            }

            // Save dispose-certificate state.
            if (DisposeCertificate)
                AuthenticateCertificate = Certificate;

            // Create an authenticate task.
            Task AuthenticateTask;
            if (TlsProtocols == 0)
                AuthenticateTask = ApplicationStream.AuthenticateAsServerAsync(Certificate);
            else
                AuthenticateTask = ApplicationStream.AuthenticateAsServerAsync(Certificate, false,
                    (SslProtocols)TlsProtocols, false);
            ApplicationStreamAuthenticateTask = AuthenticateTask;
            AuthenticateTask.ContinueWith(Tsk => NotifyAsyncCompletion());
        }

        public void DispatchEvents()
        {
            bool LoopControl;
            // Repeats until a pass finds nothing finished, because handling one completion can
            // post a task that has already finished, such as a read served from transport data
            // already buffered in the PushStream.
            do
            {
                LoopControl = false;

                // Check for authentication result.
                if (CheckSslStreamAuthenticateTaskCompletion())
                    LoopControl = true;

                // Check for read result.
                if (ApplicationStreamReadTask != null)
                {
                    if (ApplicationStreamReadTask.IsCompleted)
                    {
                        CompleteSslStreamRead();
                        PostReadToSslStreamIfAppropriate();
                        LoopControl = true;
                    }
                }

                // Check for write result.
                if (ApplicationStreamWriteTask != null)
                {
                    if (ApplicationStreamWriteTask.IsCompleted)
                    {
                        CompleteSslStreamWrite();
                        PostWriteToSslStreamIfAppropriate(null, 0, 0);
                        LoopControl = true;
                    }
                }
            } while (LoopControl);
        }

        private void PostWriteToSslStreamIfAppropriate(byte[] buffer, int offset, int count)
        {
            // If we can't write, or already have a task in flight, just return.
            if (!ApplicationStream.CanWrite)
                return;
            // A single write task at a time keeps ciphertext in plaintext order.
            if (ApplicationStreamWriteTask != null)
                return;

            // Handle the first-time branch.
            byte[] WriteChunk;
            // A null buffer means flush ApplicationStreamWriteBuffer: it is copied out by ToArray
            // and cleared only after the write is posted. The direct path reaches here only with
            // that buffer empty, so the Clear drops nothing.
            if (buffer == null)
            {
                if (ApplicationStreamWriteBuffer.Count == 0)
                    return;

                WriteChunk = ApplicationStreamWriteBuffer.ToArray();
                offset = 0;
                count = WriteChunk.Length;
            }
            else
            {
                WriteChunk = buffer;
            }

            // Queue the write.
            Task WriteTask = Task.Factory.FromAsync<byte[], int, int>(
                ApplicationStream.BeginWrite, ApplicationStream.EndWrite, WriteChunk, offset, count, null);
            ApplicationStreamWriteTask = WriteTask;
            WriteTask.ContinueWith(Tsk => NotifyAsyncCompletion());
            ApplicationStreamWriteBuffer.Clear();
            TlsChannelManager.DebugPrint("TlsChannel.PostReadToSslStreamIfAppropriate: Posted write.");
        }

        private void CompleteSslStreamWrite()
        {
            using (Task Tsk = ApplicationStreamWriteTask)
            {
                bool Succeed = false;
                // The field is cleared before Wait, so even a failed write leaves room for the
                // next post. Wait rethrows the task's failure after ChannelErrorSeen is set, which
                // propagates to DispatchEvents or EnqueueApplicationData, and the using disposes
                // the task either way.
                ApplicationStreamWriteTask = null;
                try
                {
                    Tsk.Wait();
                    Succeed = true;
                }
                finally
                {
                    if (!Succeed)
                        ChannelErrorSeen = true;
                }
                TlsChannelManager.DebugPrint("TlsChannel.CompleteSslStreamWrite: Write completion with result {0}.", Succeed);
            }
        }

        private void PostReadToSslStreamIfAppropriate()
        {
            // A read that completes as soon as it is posted is harvested here and another is
            // posted, until one stays pending or the channel errors.
            while (true)
            {
                // If we can't read (or the channel has failed), or already have a task in flight, just return.
                if (!ApplicationStream.CanRead || ChannelErrorSeen)
                    return;
                if (ApplicationStreamReadTask != null)
                    return;

                // Queue the read task.
                Task<int> ReadTask = Task.Factory.FromAsync(ApplicationStream.BeginRead, ApplicationStream.EndRead,
                    ReadChunk, 0, ReadChunk.Length, null);
                ApplicationStreamReadTask = ReadTask;
                ReadTask.ContinueWith(Tsk => NotifyAsyncCompletion());

                // If the read completed instantly, try again.
                if (!ReadTask.IsCompleted)
                    return;

                TlsChannelManager.DebugPrint("TlsChannel.PostReadToSslStreamIfAppropriate: Posted read.");
                CompleteSslStreamRead();
            }
        }

        private void CompleteSslStreamRead()
        {
            int ReadBytes;
            using (Task<int> Tsk = ApplicationStreamReadTask)
            {
                bool Succeed = false;
                ApplicationStreamReadTask = null;
                try
                {
                    Tsk.Wait();
                    Succeed = true;
                }
                finally
                {
                    if (!Succeed)
                        ChannelErrorSeen = true;
                }

                // Ensure the result is valid.
                ReadBytes = Tsk.Result;
                // A result below 1 means the SslStream reported end of stream, which counts as a
                // channel error.
                if (ReadBytes < 1)
                    ChannelErrorSeen = true;
            }
            TlsChannelManager.DebugPrint("TlsChannel.CompleteSslStreamRead: Read completion with result {0}.", ReadBytes);

            // If we didn't obtain any data, return.
            if (ReadBytes < 1)
                return;

            // Queue the copy to the local buffer.
            ApplicationStreamReadBuffer.AddRange(new ArraySegment<byte>(ReadChunk, 0, ReadBytes));
        }

        private bool CheckSslStreamAuthenticateTaskCompletion()
        {
            // If we have no task, return.
            if (ApplicationStreamAuthenticateTask == null)
                return false;
            if (!ApplicationStreamAuthenticateTask.IsCompleted)
                return false;

            // Check authentication result.
            using (Task Tsk = ApplicationStreamAuthenticateTask)
            {
                bool Succeed = false;
                ApplicationStreamAuthenticateTask = null;
                try
                {
                    Tsk.Wait();
                    Succeed = true;
                }
                finally
                {
                    if (!Succeed)
                        ChannelErrorSeen = true;
                }
                TlsChannelManager.DebugPrint("TlsChannel.CheckSslStreamAuthenticateTaskCompletion: Authentication completion with result {0}.", Succeed);
            }

            // Assert that we are authenticated, encrypt, and signed.
            if (!ApplicationStream.IsAuthenticated)
                throw new InvalidOperationException("TLS stream is not authenticated.");
            if (!ApplicationStream.IsEncrypted)
                throw new InvalidOperationException("TLS stream is not encrypted.");
            if (!ApplicationStream.IsSigned)
                throw new InvalidOperationException("TLS stream is not signed.");

            // Set up for stream access.
            PostReadToSslStreamIfAppropriate();
            PostWriteToSslStreamIfAppropriate(null, 0, 0);
            return true;
        }

        private void NotifyAsyncCompletion()
        {
            // Runs on whatever thread completes the task and does no channel work itself, leaving
            // harvesting to the owning thread.
            TlsChannelManager.NotifyAsyncCompletion();
        }

        private void Dispose(bool Disposing)
        {
            if (!Disposed)
            {
                // Only explicit disposal touches the streams, tasks and certificate; the finalizer
                // path just marks the channel disposed.
                if (Disposing)
                {
                    TlsChannelManager.DebugPrint("TlsChannel.Dispose: Shutting down channel.");
                    // The transport is closed first so that its queued reads complete with -1,
                    // letting a read task waiting on transport data finish before the Wait below.
                    // Exceptions from each wait are swallowed so cleanup continues.
                    TransportStream.Close();

                    // Kill any active tasks.
                    if (ApplicationStreamReadTask != null)
                    {
                        try
                        {
                            ApplicationStreamReadTask.Wait();
                        }
                        catch
                        {
                        }
                        ApplicationStreamReadTask.Dispose();
                        ApplicationStreamReadTask = null;
                    }
                    if (ApplicationStreamWriteTask != null)
                    {
                        try
                        {
                            ApplicationStreamWriteTask.Wait();
                        }
                        catch
                        {
                        }
                        ApplicationStreamWriteTask.Dispose();
                        ApplicationStreamWriteTask = null;
                    }
                    if (ApplicationStreamAuthenticateTask != null)
                    {
                        try
                        {
                            ApplicationStreamAuthenticateTask.Wait();
                        }
                        catch
                        {
                        }
                        ApplicationStreamAuthenticateTask.Dispose();
                        ApplicationStreamAuthenticateTask = null;
                    }

                    // Dispose stream classes, and dereference.
                    if (ApplicationStream != null)
                    {
                        ApplicationStream.Dispose();
                        ApplicationStream = null;
                    }
                    if (TransportStream != null)
                    {
                        TransportStream.Dispose();
                        TransportStream = null;
                    }

                    // Dispose our certificate, if we own it, and dereference.
                    if (AuthenticateCertificate != null)
                    {
                        AuthenticateCertificate.Dispose();
                        AuthenticateCertificate = null;
                    }
                }
                Disposed = true;
            }
        }

        ~TlsChannel()
        {
            Dispose(false);
        }

        /// <summary>
        /// Created during construction, so its ThreadId binds every transport call to the thread
        /// that constructed this channel.
        /// </summary>
        PushStream TransportStream = new PushStream();

        List<byte> ApplicationStreamWriteBuffer = new List<byte>();
        List<byte> ApplicationStreamReadBuffer = new List<byte>();
        SslStream ApplicationStream;
        Task ApplicationStreamWriteTask;
        Task<int> ApplicationStreamReadTask;
        Task ApplicationStreamAuthenticateTask;
        /// <summary>
        /// One reusable buffer for SslStream reads, so each read completion yields at most 4096
        /// plaintext bytes.
        /// </summary>
        byte[] ReadChunk = new byte[4096];
        /// <summary>
        /// Set only when the channel owns the server certificate, and disposed with the channel.
        /// </summary>
        X509Certificate AuthenticateCertificate;

        bool Disposed = false;
        /// <summary>
        /// Set by any failed authenticate, read or write task and by an end-of-stream read. It
        /// stops new reads but not writes.
        /// </summary>
        bool ChannelErrorSeen = false;
    }
}
