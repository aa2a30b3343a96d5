// Stands in for the native host (the nwnxtls plug-in, C++ on Windows), which is not available here.
// It does the host's part and no more: after InitializeNativeInterface it calls the library only
// through the dispatch table's function pointers, with UTF-16 strings, as native code would.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using NWN.TlsSubsystem;

namespace NWN.TlsSubsystem.NativeHost
{
    // The layout of TlsChannelManager.NATIVE_DISPATCH_TABLE.
    [StructLayout(LayoutKind.Sequential)]
    unsafe struct DispatchTable
    {
        public uint Size;
        public uint Reserved;
        public IntPtr NativeContext;
        /// <summary>
        /// Each channel creator takes a UTF-16 string and a uint flag, which Main always passes as
        /// 0, and returns a handle; CheckHandle treats IntPtr.Zero as failure.
        /// </summary>
        public delegate* unmanaged[Stdcall]<char*, uint, IntPtr> CreateClientTlsChannel;
        public delegate* unmanaged[Stdcall]<char*, uint, IntPtr> CreateServerTlsChannel;
        public delegate* unmanaged[Stdcall]<IntPtr, void> DeleteTlsChannel;
        /// <summary>
        /// Main treats 0 as the failure value for this call. The plaintext, ciphertext and
        /// security-information calls are checked against -1 instead.
        /// </summary>
        public delegate* unmanaged[Stdcall]<IntPtr, byte*, int, int> GetTlsChannelRemoteCertificateHash;
        public delegate* unmanaged[Stdcall]<IntPtr, byte*, int, int> GetTlsChannelRemoteCertificate;
        public delegate* unmanaged[Stdcall]<IntPtr, int> GetTlsChannelRemoteCertificateLength;
        public delegate* unmanaged[Stdcall]<IntPtr, int> GetTlsChannelSecurityInformationLength;
        public delegate* unmanaged[Stdcall]<IntPtr, byte*, int, int> GetTlsChannelSecurityInformation;
        public delegate* unmanaged[Stdcall]<IntPtr, byte*, int, int> ReadTlsChannelPlaintext;
        public delegate* unmanaged[Stdcall]<IntPtr, byte*, int, int> WriteTlsChannelPlaintext;
        public delegate* unmanaged[Stdcall]<IntPtr, byte*, int, int> ReadTlsChannelCiphertext;
        public delegate* unmanaged[Stdcall]<IntPtr, byte*, int, int> WriteTlsChannelCiphertext;
        public delegate* unmanaged[Stdcall]<IntPtr, void> DispatchTlsChannelEvents;
        /// <summary>
        /// The host hands over a byte that Pump clears each round and then polls. A nonzero value
        /// ends Pump's wait early.
        /// </summary>
        public delegate* unmanaged[Stdcall]<byte*, void> SetAsyncCompletionSignalByte;
        public delegate* unmanaged[Stdcall]<char*, char*, int> CreateTlsCertificate;
        public delegate* unmanaged[Stdcall]<char*, byte*, int, int> GetTlsCertificateHash;
        /// <summary>
        /// The host fills this pointer itself, before InitializeNativeInterface runs. It points
        /// back to Program.DebugTextOut.
        /// </summary>
        public delegate* unmanaged[Stdcall]<IntPtr, char*, void> DebugTextOut;
    }

    static unsafe class Program
    {
        /// <summary>
        /// Main uses the function pointers after InitializeNativeInterface without setting them, so
        /// that call is what fills them. The host sets only Size and DebugTextOut.
        /// </summary>
        static DispatchTable* Table;
        /// <summary>
        /// A single byte in unmanaged memory keeps a fixed address, so the library can write to it
        /// at any time. It is always accessed through Volatile.
        /// </summary>
        static byte* Signal;

        /// <summary>
        /// UnmanagedCallersOnly with Stdcall lets &amp;DebugTextOut produce a pointer of the exact
        /// type of the table's DebugTextOut field.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
        static void DebugTextOut(IntPtr Context, char* Message)
        {
            // Message is read as a null-terminated UTF-16 string, and Context is ignored.
            Console.Error.WriteLine("debug: " + new string(Message));
        }

        // Ends the program when a call returns its failure value.
        static int Check(int Result, int Failure, string Call)
        {
            // Any other result passes through unchanged; for example, Check(0, -1, ...) returns 0.
            if (Result != Failure)
                return Result;
            Console.Error.WriteLine(Call + " failed");
            Environment.Exit(1);
            // Environment.Exit does not return. This line only satisfies the method's return type.
            return Result;
        }

        static IntPtr CheckHandle(IntPtr Handle, string Call)
        {
            // The handle is mapped to 0 or 1 so that Check's failure value 0 catches a null
            // handle.
            Check(Handle == IntPtr.Zero ? 0 : 1, 0, Call);
            return Handle;
        }

        static bool MoveCiphertext(IntPtr From, IntPtr To)
        {
            // At most 16384 bytes move per call, so a larger backlog takes several Pump rounds.
            byte* Buffer = stackalloc byte[16384];
            int Count = Check(Table->ReadTlsChannelCiphertext(From, Buffer, 16384), -1, "ReadTlsChannelCiphertext");
            if (Count > 0)
                Check(Table->WriteTlsChannelCiphertext(To, Buffer, Count), -1, "WriteTlsChannelCiphertext");
            // The result is true only when bytes were moved, which tells Pump to skip its wait.
            return Count > 0;
        }

        // Moves ciphertext both ways until Done, for up to ten seconds; when a round moves nothing, waits for the signal byte (or 50 ms).
        static void Pump(IntPtr Client, IntPtr Server, Func<bool> Done)
        {
            long Deadline = Environment.TickCount64 + 10000;
            while (!Done())
            {
                Check(Environment.TickCount64 < Deadline ? 1 : 0, 0, "Pump (time limit)");
                // The signal is cleared before moving data, so a completion that lands during this
                // round still shortens the wait below.
                Volatile.Write(ref *Signal, 0);
                // The non-short-circuit | makes both directions run every round, even when the
                // first one moved data.
                bool Moved = MoveCiphertext(Client, Server) | MoveCiphertext(Server, Client);
                Table->DispatchTlsChannelEvents(Client);
                Table->DispatchTlsChannelEvents(Server);
                // The loop sleeps in 1 ms steps only when nothing moved. It stops on a nonzero
                // signal or after 50 ms.
                for (long Until = Environment.TickCount64 + 50; !Moved && Volatile.Read(ref *Signal) == 0 && Environment.TickCount64 < Until;)
                    Thread.Sleep(1);
            }
        }

        static string SecurityInformation(IntPtr Channel)
        {
            int Length = Check(Table->GetTlsChannelSecurityInformationLength(Channel), -1, "GetTlsChannelSecurityInformationLength");
            // Length is a byte count, and it sizes the stack buffer.
            byte* Buffer = stackalloc byte[Length];
            int Count = Check(Table->GetTlsChannelSecurityInformation(Channel, Buffer, Length), -1, "GetTlsChannelSecurityInformation");
            // The buffer holds UTF-16 characters, so the byte count is halved: 40 bytes give 20
            // characters.
            return new string((char*)Buffer, 0, Count / 2);
        }

        // Writes Text as plaintext on From, then moves ciphertext until To has read all of it.
        static string Exchange(IntPtr From, IntPtr To, string Text)
        {
            byte[] Data = Encoding.UTF8.GetBytes(Text);
            fixed (byte* Buffer = Data)
                Check(Table->WriteTlsChannelPlaintext(From, Buffer, Data.Length), -1, "WriteTlsChannelPlaintext");

            var Received = new List<byte>();
            byte[] Chunk = new byte[4096];
            // Pump moves ciphertext both ways, so the argument order only matters for naming. Done
            // drains To's plaintext on every round.
            Pump(From, To, () =>
            {
                fixed (byte* Buffer = Chunk)
                {
                    int Count = Check(Table->ReadTlsChannelPlaintext(To, Buffer, Chunk.Length), -1, "ReadTlsChannelPlaintext");
                    Received.AddRange(new ArraySegment<byte>(Chunk, 0, Count));
                }
                // The completion test compares byte counts, so it ends once at least all UTF-8
                // bytes of Text have arrived.
                return Received.Count >= Data.Length;
            });
            return Encoding.UTF8.GetString(Received.ToArray());
        }

        static int Main(string[] Args)
        {
            // Certificate path, subject and hostname are required, and the messages after them are
            // optional.
            if (Args.Length < 3)
            {
                Console.Error.WriteLine("usage: NativeHost <certificate path> <subject> <hostname> <message>...");
                return 2;
            }

            // The table is zeroed so that fields the library does not fill stay null. Size tells
            // the library how large this layout is.
            Table = (DispatchTable*)NativeMemory.AllocZeroed((nuint)sizeof(DispatchTable));
            Table->Size = (uint)sizeof(DispatchTable);
            Table->DebugTextOut = &DebugTextOut;
            // The table's address is passed as decimal text after "DispatchTable=", and -1 means
            // failure.
            Check(TlsChannelManager.InitializeNativeInterface("DispatchTable=" + (ulong)Table), -1, "InitializeNativeInterface");

            Signal = (byte*)NativeMemory.AllocZeroed(1);
            // This call has to come after InitializeNativeInterface, because that call is what
            // fills this pointer.
            Table->SetAsyncCompletionSignalByte(Signal);

            byte[] CertificateHash = new byte[64];
            fixed (char* CertificatePath = Args[0], Subject = Args[1], CerPath = Args[0] + ".cer")
            fixed (byte* Hash = CertificateHash)
            {
                // CreateTlsCertificate gets the base path. The hash is then read from that path
                // plus ".cer", and the server below loads that path plus ".pfx".
                Check(Table->CreateTlsCertificate(CertificatePath, Subject), 0, "CreateTlsCertificate");
                Check(Table->GetTlsCertificateHash(CerPath, Hash, 64), 0, "GetTlsCertificateHash");
            }
            Console.WriteLine("certificate hash: " + Convert.ToHexString(CertificateHash));

            IntPtr Server, Client;
            fixed (char* PfxPath = Args[0] + ".pfx", Hostname = Args[2])
            {
                Server = CheckHandle(Table->CreateServerTlsChannel(PfxPath, 0), "CreateServerTlsChannel");
                Client = CheckHandle(Table->CreateClientTlsChannel(Hostname, 0), "CreateClientTlsChannel");
            }
            // The handshake is pumped until the security information of both channels starts with
            // "Authenticated=1".
            Pump(Client, Server, () => SecurityInformation(Client).StartsWith("Authenticated=1") &&
                SecurityInformation(Server).StartsWith("Authenticated=1"));
            Console.WriteLine("security: " + SecurityInformation(Client));

            byte[] RemoteHash = new byte[64];
            fixed (byte* Hash = RemoteHash)
                Check(Table->GetTlsChannelRemoteCertificateHash(Client, Hash, 64), 0, "GetTlsChannelRemoteCertificateHash");
            Console.WriteLine("remote certificate hash: " + Convert.ToHexString(RemoteHash));
            // This prints true when the certificate the client received hashes the same as the one
            // created above.
            Console.WriteLine("remote certificate hash equals certificate hash: " + RemoteHash.AsSpan().SequenceEqual(CertificateHash));

            // Each message is sent from client to server, then echoed from server to client.
            for (int Index = 3; Index < Args.Length; Index++)
            {
                Console.WriteLine("server read: " + Exchange(Client, Server, Args[Index]));
                Console.WriteLine("client read: " + Exchange(Server, Client, Args[Index]));
            }

            Table->DeleteTlsChannel(Client);
            Table->DeleteTlsChannel(Server);
            return 0;
        }
    }
}
