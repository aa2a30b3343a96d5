/*
 * Tests TlsChannelManager's exported functions by running a client channel and a server channel in
 * one process and moving their ciphertext by hand. One certificate is created per run and shared
 * by every test. Helpers wrap the pointer-and-length calls in fixed buffers and assert on their
 * return codes. Pump drives both channels until a condition holds, and Handshake uses it to wait
 * until both sides report Authenticated=1. Test parallelization is disabled because the tests
 * share static state such as DebugMessages and the certificate.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Security;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NWN.TlsSubsystem.Tests
{
    public unsafe class TlsChannelManagerTests
    {
        /// <summary>
        /// Holds the text passed to DebugTextOut. It is static and never cleared, so assertions
        /// search it with Contains rather than expecting an exact sequence.
        /// </summary>
        static readonly ConcurrentQueue<string> DebugMessages = new ConcurrentQueue<string>();
        /// <summary>
        /// Created once, when the class is first used. It is a base path without an extension, and
        /// tests append ".pfx" or ".cer" to it.
        /// </summary>
        static readonly string CertificatePath = CreateCertificate();

        /// <summary>
        /// Native code reaches this through a stdcall function pointer, and new string(char*) reads
        /// Message as a null-terminated UTF-16 string.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
        static void DebugTextOut(IntPtr Context, char* Message)
        {
            DebugMessages.Enqueue(new string(Message));
        }

        static string CreateCertificate()
        {
            string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "nwntls-" + Guid.NewGuid().ToString("N"));
            // A return of 1 means success. The subject is given as the distinguished name
            // "CN=localhost", which matches the host name the client checks.
            Assert.Equal(1, TlsChannelManager.CreateTlsCertificate(Path, "CN=localhost"));
            return Path;
        }

        static byte[] CertificateHash(string Path)
        {
            // 64 bytes is the size of a SHA-512 digest. The first test shows that a length of 63
            // is rejected.
            var Hash = new byte[64];
            fixed (byte* HashPtr = Hash)
                Assert.Equal(1, TlsChannelManager.GetTlsCertificateHash(Path, (IntPtr)HashPtr, 64));
            return Hash;
        }

        static void MoveCiphertext(IntPtr From, IntPtr To)
        {
            var Buffer = new byte[65536];
            fixed (byte* Data = Buffer)
            {
                // A count of 0 means nothing is pending, and then the write to the other channel
                // is skipped.
                int Count = TlsChannelManager.ReadTlsChannelCiphertext(From, (IntPtr)Data, Buffer.Length);
                Assert.True(Count >= 0);
                if (Count > 0)
                    Assert.Equal(Count, TlsChannelManager.WriteTlsChannelCiphertext(To, (IntPtr)Data, Count));
            }
        }

        // Moves ciphertext both ways and dispatches events until Done, for up to ten seconds.
        static void Pump(IntPtr Client, IntPtr Server, Func<bool> Done)
        {
            var Deadline = DateTime.UtcNow.AddSeconds(10);
            while (!Done())
            {
                Assert.True(DateTime.UtcNow < Deadline, "timed out");
                MoveCiphertext(Client, Server);
                MoveCiphertext(Server, Client);
                // Each round exchanges ciphertext in both directions first, then dispatches both
                // channels' events on the calling thread.
                TlsChannelManager.DispatchTlsChannelEvents(Client);
                TlsChannelManager.DispatchTlsChannelEvents(Server);
                // Sleeping one millisecond keeps the loop from spinning at full speed while it
                // waits.
                Thread.Sleep(1);
            }
        }

        static string SecurityInformation(IntPtr Channel)
        {
            var Buffer = new byte[1024];
            fixed (byte* Data = Buffer)
            {
                int Count = TlsChannelManager.GetTlsChannelSecurityInformation(Channel, (IntPtr)Data, Buffer.Length);
                // The call returns a count of bytes, not characters, because the text is UTF-16.
                // For example, "Authenticated=0" is 15 characters and 30 bytes.
                Assert.Equal(TlsChannelManager.GetTlsChannelSecurityInformationLength(Channel), Count);
                return Encoding.Unicode.GetString(Buffer, 0, Count);
            }
        }

        static (IntPtr Client, IntPtr Server) Handshake(uint TlsProtocols)
        {
            // The server loads the .pfx file. The client expects the name "localhost", which
            // matches the certificate's CN.
            IntPtr Server = TlsChannelManager.CreateServerTlsChannel(CertificatePath + ".pfx", TlsProtocols);
            IntPtr Client = TlsChannelManager.CreateClientTlsChannel("localhost", TlsProtocols);
            Assert.NotEqual(IntPtr.Zero, Server);
            Assert.NotEqual(IntPtr.Zero, Client);
            // Both ends are checked, because Handshake returns only once each side reports itself
            // authenticated.
            Pump(Client, Server, () => SecurityInformation(Client).StartsWith("Authenticated=1") &&
                SecurityInformation(Server).StartsWith("Authenticated=1"));
            return (Client, Server);
        }

        static string ReadPlaintext(IntPtr Channel, int Length)
        {
            var Buffer = new byte[Length];
            fixed (byte* Data = Buffer)
            {
                // A read may return fewer than Length bytes, so callers gather the text over
                // several rounds.
                int Count = TlsChannelManager.ReadTlsChannelPlaintext(Channel, (IntPtr)Data, Length);
                Assert.True(Count >= 0);
                return Encoding.UTF8.GetString(Buffer, 0, Count);
            }
        }

        static void WritePlaintext(IntPtr Channel, string Text)
        {
            var Buffer = Encoding.UTF8.GetBytes(Text);
            fixed (byte* Data = Buffer)
                Assert.Equal(Buffer.Length, TlsChannelManager.WriteTlsChannelPlaintext(Channel, (IntPtr)Data, Buffer.Length));
        }

        [Fact]
        public void InitializeNativeInterfaceFillsTheTableAndRoutesDebugText()
        {
            // The table is an 8-byte header followed by 18 pointer slots, and its first 4 bytes
            // hold the table size. On a 64-bit process this gives 8 + 144 = 152 bytes. The last
            // slot holds the debug callback.
            int Size = 8 + 18 * IntPtr.Size;
            IntPtr Table = Marshal.AllocHGlobal(Size);
            Marshal.Copy(new byte[Size], 0, Table, Size);
            Marshal.WriteIntPtr(Table, Size - IntPtr.Size, (IntPtr)(delegate* unmanaged[Stdcall]<IntPtr, char*, void>)&DebugTextOut);

            // A declared size one byte short (151 of 152) yields -1. So does an argument string
            // that has no "=value".
            Marshal.WriteInt32(Table, Size - 1);
            Assert.Equal(-1, TlsChannelManager.InitializeNativeInterface("DispatchTable=" + (long)Table));
            Assert.Equal(-1, TlsChannelManager.InitializeNativeInterface("DispatchTable"));

            Marshal.WriteInt32(Table, Size);
            // With the correct size the call returns 0 and fills slots 1 through 16.
            Assert.Equal(0, TlsChannelManager.InitializeNativeInterface("DispatchTable=" + (long)Table));
            for (int Index = 0; Index < 16; Index++)
                Assert.NotEqual(IntPtr.Zero, Marshal.ReadIntPtr(Table, 8 + (1 + Index) * IntPtr.Size));

            // The slot at offset 8 + 16 * IntPtr.Size is called as GetTlsCertificateHash, taking a
            // UTF-16 path. With a length of 63 it returns 0 and reports the reason through
            // DebugTextOut.
            var GetTlsCertificateHash = (delegate* unmanaged[Stdcall]<char*, IntPtr, int, int>)Marshal.ReadIntPtr(Table, 8 + 16 * IntPtr.Size);
            var Hash = stackalloc byte[64];
            fixed (char* Path = CertificatePath + ".cer")
                Assert.Equal(0, GetTlsCertificateHash(Path, (IntPtr)Hash, 63));
            Assert.Contains(DebugMessages, Message => Message.Contains("HashLength 63 is not 64"));
        }

        [Fact]
        public void CreateTlsCertificateWritesPfxAndCerWithSha512Hash()
        {
            Assert.True(File.Exists(CertificatePath + ".pfx"));
            // The reported hash must equal SHA-512 taken over the raw bytes of the .cer file.
            Assert.Equal(SHA512.HashData(File.ReadAllBytes(CertificatePath + ".cer")), CertificateHash(CertificatePath + ".cer"));

            string Bare = Path.Combine(Path.GetTempPath(), "nwntls-" + Guid.NewGuid().ToString("N"));
            // A subject given without "CN=" makes creation return 0.
            Assert.Equal(0, TlsChannelManager.CreateTlsCertificate(Bare, "localhost"));
        }

        [Fact]
        public void HandshakeExposesTheServerCertificateToTheClient()
        {
            // Asking for a server channel from the .cer file gives IntPtr.Zero.
            Assert.Equal(IntPtr.Zero, TlsChannelManager.CreateServerTlsChannel(CertificatePath + ".cer", 0));

            // Before any handshake, the length and copy calls return -1 and the hash call returns
            // 0. A protocol value of 0 is SslProtocols.None, which leaves the choice of protocol
            // to the system.
            IntPtr Early = TlsChannelManager.CreateClientTlsChannel("localhost", 0);
            var Buffer = new byte[4096];
            fixed (byte* Data = Buffer)
            {
                Assert.Equal(-1, TlsChannelManager.GetTlsChannelRemoteCertificateLength(Early));
                Assert.Equal(-1, TlsChannelManager.GetTlsChannelRemoteCertificate(Early, (IntPtr)Data, Buffer.Length));
                Assert.Equal(0, TlsChannelManager.GetTlsChannelRemoteCertificateHash(Early, (IntPtr)Data, 64));
            }
            TlsChannelManager.DeleteTlsChannel(Early);

            var (Client, Server) = Handshake(0);
            var Hash = new byte[64];
            fixed (byte* Data = Buffer)
            fixed (byte* HashPtr = Hash)
            {
                Assert.Equal(1, TlsChannelManager.GetTlsChannelRemoteCertificateHash(Client, (IntPtr)HashPtr, 64));
                int Length = TlsChannelManager.GetTlsChannelRemoteCertificateLength(Client);
                Assert.Equal(Length, TlsChannelManager.GetTlsChannelRemoteCertificate(Client, (IntPtr)Data, Buffer.Length));
                // A buffer one byte shorter than the certificate makes the copy fail with -1
                // instead of truncating it.
                Assert.Equal(-1, TlsChannelManager.GetTlsChannelRemoteCertificate(Client, (IntPtr)Data, Length - 1));
            }
            // The client's view of the server certificate must hash the same as the .cer file on
            // disk.
            Assert.Equal(CertificateHash(CertificatePath + ".cer"), Hash);
            TlsChannelManager.DeleteTlsChannel(Client);
            TlsChannelManager.DeleteTlsChannel(Server);
        }

        [Fact]
        public void SecurityInformationReportsTheNegotiatedProtocol()
        {
            // 3072 is the value of SslProtocols.Tls12, so the negotiated protocol must be TLS 1.2.
            IntPtr Early = TlsChannelManager.CreateClientTlsChannel("localhost", 3072);
            // Before authentication, the information holds only this field.
            Assert.Equal("Authenticated=0", SecurityInformation(Early));
            TlsChannelManager.DeleteTlsChannel(Early);

            var (Client, Server) = Handshake(3072);
            Assert.StartsWith("Authenticated=1; TLSProtocol=Tls12", SecurityInformation(Client));
            TlsChannelManager.DeleteTlsChannel(Client);
            TlsChannelManager.DeleteTlsChannel(Server);
        }

        // Runs on one worker thread (the channels check it), so that a hang fails the test.
        [Fact(Timeout = 30000)]
        public Task PlaintextCrossesTheChannelBothWays() => Task.Run(() =>
        {
            var (Client, Server) = Handshake(0);
            WritePlaintext(Client, "hello");
            WritePlaintext(Client, "world");
            string Received = "";
            // The text can arrive in pieces, so it builds up until it reaches 10 characters, the
            // length of "hello" plus "world".
            Pump(Client, Server, () => (Received += ReadPlaintext(Server, 64)).Length >= 10);
            Assert.Equal("helloworld", Received);

            WritePlaintext(Server, "reply");
            Received = "";
            Pump(Client, Server, () => (Received += ReadPlaintext(Client, 64)).Length >= 5);
            Assert.Equal("reply", Received);

            // The client closes the session: its close_notify ends the server's reads in a channel error.
            var ClientStream = (SslStream)typeof(TlsChannel).GetField("ApplicationStream", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(GCHandle.FromIntPtr(Client).Target);
            // The channel pointer is a GCHandle to a TlsChannel. Its private ApplicationStream is
            // shut down directly, which leaves the close_notify as pending ciphertext on the
            // client.
            ClientStream.ShutdownAsync().Wait();
            // Passing that ciphertext to the server returns -1. After that, a plaintext read
            // returns -1 even with a null buffer.
            var Buffer = new byte[4096];
            fixed (byte* Data = Buffer)
                Assert.Equal(-1, TlsChannelManager.WriteTlsChannelCiphertext(Server, (IntPtr)Data,
                    TlsChannelManager.ReadTlsChannelCiphertext(Client, (IntPtr)Data, Buffer.Length)));
            Assert.Equal(-1, TlsChannelManager.ReadTlsChannelPlaintext(Server, IntPtr.Zero, 1));
            TlsChannelManager.DeleteTlsChannel(Client);
            TlsChannelManager.DeleteTlsChannel(Server);
        });

        [Fact]
        public void AsyncCompletionSignalByteIsSetDuringHandshake()
        {
            IntPtr Signal = Marshal.AllocHGlobal(1); // left allocated: the library keeps writing to it
            Marshal.WriteByte(Signal, 0);
            // The signal byte is registered before the handshake and cleared to 0 so that any 1
            // seen afterwards comes from the library.
            TlsChannelManager.SetAsyncCompletionSignalByte(Signal);

            var (Client, Server) = Handshake(0);
            // The byte must have been set to 1 by the time both sides are authenticated.
            Assert.Equal(1, Marshal.ReadByte(Signal));
            TlsChannelManager.DeleteTlsChannel(Client);
            TlsChannelManager.DeleteTlsChannel(Server);
        }
    }
}
