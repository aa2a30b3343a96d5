/*
 * Connects a native host to managed TLS channels. InitializeNativeInterface takes a dispatch-table
 * address from a key/value argument string, checks the table's size, writes pointers to the static
 * export delegates into its slots and copies it back to native memory. Each channel is a
 * TlsChannel held by a GCHandle, and the handle's IntPtr is the value the native side passes to
 * every per-channel export. Bytes move through the channel's enqueue and dequeue methods, and
 * DispatchEvents is called after each one. Failures become return codes (0, -1 or IntPtr.Zero) and
 * are reported through an optional native debug callback.
 */
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace NWN.TlsSubsystem
{
	/// <summary>
	/// Holds only static members and nested types, so all state, including the debug callback and
	/// signal address, is shared by every channel.
	/// </summary>
	public sealed class TlsChannelManager
	{
		/// <summary>
		/// Signature of the native debug callback; the message is marshaled as a Unicode string and
		/// the native context pointer is passed first.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode, SetLastError = true)]
		private delegate void NativeDebugTextOut(IntPtr Context, string Message);

		// Exports

		[StructLayout(LayoutKind.Sequential)]
		private class NATIVE_DISPATCH_TABLE
		{
			/// <summary>
			/// InitializeNativeInterface rejects the table unless this first field equals
			/// Marshal.SizeOf of this class, so the field order and types here must match the
			/// native struct exactly.
			/// </summary>
			public uint Size;
			public uint Reserved;
			/// <summary>
			/// Passed back unchanged as the first argument of every DebugTextOut call.
			/// </summary>
			public IntPtr NativeContext;
			/// <summary>
			/// This slot and those after it, up to GetTlsCertificateHash, are overwritten with
			/// managed function pointers during initialization.
			/// </summary>
			public IntPtr CreateClientTlsChannel;
			public IntPtr CreateServerTlsChannel;
			public IntPtr DeleteTlsChannel;
			public IntPtr GetTlsChannelRemoteCertificateHash;
			public IntPtr GetTlsChannelRemoteCertificate;
			public IntPtr GetTlsChannelRemoteCertificateLength;
			public IntPtr GetTlsChannelSecurityInformationLength;
			public IntPtr GetTlsChannelSecurityInformation;
			public IntPtr ReadTlsChannelPlaintext;
			public IntPtr WriteTlsChannelPlaintext;
			public IntPtr ReadTlsChannelCiphertext;
			public IntPtr WriteTlsChannelCiphertext;
			public IntPtr DispatchTlsChannelEvents;
			public IntPtr SetAsyncCompletionSignalByte;
			public IntPtr CreateTlsCertificate;
			public IntPtr GetTlsCertificateHash;
			/// <summary>
			/// The only callback slot read from native memory rather than filled in; zero means
			/// debug output is discarded.
			/// </summary>
			public IntPtr DebugTextOut;
		}

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode, SetLastError = true)]
		private delegate IntPtr NativeCreateClientTlsChannel(string Hostname, uint TlsProtocols);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode, SetLastError = true)]
		private delegate IntPtr NativeCreateServerTlsChannel(string CertificatePath, uint TlsProtocols);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode, SetLastError = true)]
		private delegate void NativeDeleteTlsChannel(IntPtr TlsChannelHandle);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode, SetLastError = true)]
		private delegate int NativeGetTlsChannelRemoteCertificateHash(IntPtr TlsChannelHandle, IntPtr HashPtr, int HashLength);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode, SetLastError = true)]
		private delegate int NativeGetTlsChannelRemoteCertificate(IntPtr TlsChannelHandle, IntPtr Data, int Length);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode, SetLastError = true)]
		private delegate int NativeGetTlsChannelRemoteCertificateLength(IntPtr TlsChannelHandle);

		private delegate int NativeGetTlsChannelSecurityInformationLength(IntPtr TlsChannelHandle);

		private delegate int NativeGetTlsChannelSecurityInformation(IntPtr TlsChannelHandle, IntPtr Data, int Length);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode, SetLastError = true)]
		private delegate int NativeReadTlsChannelPlaintext(IntPtr TlsChannelHandle, IntPtr Data, int Length);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode, SetLastError = true)]
		private delegate int NativeWriteTlsChannelPlaintext(IntPtr TlsChannelHandle, IntPtr Data, int Length);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode, SetLastError = true)]
		private delegate int NativeReadTlsChannelCiphertext(IntPtr TlsChannelHandle, IntPtr Data, int Length);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode, SetLastError = true)]
		private delegate int NativeWriteTlsChannelCiphertext(IntPtr TlsChannelHandle, IntPtr Data, int Length);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode, SetLastError = true)]
		private delegate void NativeDispatchTlsChannelEvents(IntPtr TlsChannelHandle);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode, SetLastError = true)]
		private delegate void NativeSetAsyncCompletionSignalByte(IntPtr SignalByte);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode, SetLastError = true)]
		private delegate int NativeCreateTlsCertificate(string CertificatePath, string Hostname);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode, SetLastError = true)]
		private delegate int NativeGetTlsCertificateHash(string CertificatePath, IntPtr HashPtr, int HashLength);

		/// <summary>
		/// Native address of a byte that NotifyAsyncCompletion sets to 1; zero disables the signal.
		/// </summary>
		private static IntPtr AsyncCompletionSignalByte = IntPtr.Zero;

		// Export implementations

		public static IntPtr CreateClientTlsChannel(string Hostname, uint TlsProtocols)
		{
			// Returns an opaque handle for the new channel, or IntPtr.Zero if setup throws.
			try
			{
				TlsChannel channel = new TlsChannel();
				// CertificateCallback is handed in as the remote certificate validation callback.
				channel.InitiateClientChannel(Hostname, CertificateCallback, TlsProtocols);

				// A Normal GCHandle keeps the channel reachable while native code holds only the
				// IntPtr; it stays alive until DeleteTlsChannel frees the handle.
				GCHandle handle = GCHandle.Alloc(channel, GCHandleType.Normal);
				return GCHandle.ToIntPtr(handle);
			}
			catch (Exception e)
			{
				DebugPrint("CreateClientTlsChannel: Exception '{0}'.", e);
				return IntPtr.Zero;
			}
		}

		/// <summary>
		/// Loads the local certificate from CertificatePath and returns a handle in the same form
		/// as the client path, or IntPtr.Zero on any exception, including a missing or unreadable
		/// file.
		/// </summary>
		public static IntPtr CreateServerTlsChannel(string CertificatePath, uint TlsProtocols)
		{
			try
			{
				var channel = new TlsChannel();
				channel.InitiateServerChannel(
					new X509Certificate2(CertificatePath), true, TlsProtocols);

				// Alloc without a type argument also creates a Normal handle, so both create paths
				// produce handles that DeleteTlsChannel treats alike.
				var handle = GCHandle.Alloc(channel);
				return GCHandle.ToIntPtr(handle);
			}
			catch (Exception e)
			{
				DebugPrint("CreateServerTlsChannel: Exception '{0}'.", e);
				return IntPtr.Zero;
			}
		}

		/// <summary>
		/// Disposes the channel and then frees its handle; the target is read before Free because
		/// the handle is no longer valid afterwards, and the native side must not pass this value
		/// again.
		/// </summary>
		public static void DeleteTlsChannel(IntPtr TlsChannelHandle)
		{
			try
			{
				var handle = GCHandle.FromIntPtr(TlsChannelHandle);
				var channel = (TlsChannel)handle.Target;
				channel.Dispose();
				handle.Free();
			}
			catch (Exception e)
			{
				DebugPrint("DeleteTlsChannel: Exception '{0}'.", e);
			}
		}

		/// <summary>
		/// Writes the SHA-512 digest of the peer's certificate into HashPtr and returns 1, or
		/// returns 0 on any failure.
		/// </summary>
		public static int GetTlsChannelRemoteCertificateHash(IntPtr TlsChannelHandle, IntPtr HashPtr, int HashLength)
		{
			try
			{
				// SHA-512 produces 64 bytes, so only a 64-byte buffer is accepted and the copy
				// below fills it exactly.
				if (HashLength != 64)
				{
					DebugPrint("GetTlsChannelRemoteCertificateHash: HashLength {0} is not 64.\n", HashLength);
					return 0;
				}

				var handle = GCHandle.FromIntPtr(TlsChannelHandle);
				var channel = (TlsChannel)handle.Target;
				// RemoteCertificate is read only once the handshake has authenticated the channel;
				// before that the call returns 0.
				if (!channel.IsAuthenticated)
				{
					DebugPrint("GetTlsChannelRemoteCertificateHash: TLS channel is not yet authenticated.");
					return 0;
				}

				// GetRawCertData gives the DER-encoded certificate, so the hash matches the one
				// GetTlsCertificateHash computes from a certificate file.
				byte[] rawCertData = channel.RemoteCertificate.GetRawCertData();

				byte[] hashResult = null;
				var sha512 = System.Security.Cryptography.CryptoConfig.CreateFromName("SHA512") as System.Security.Cryptography.HashAlgorithm;
				using (sha512)
				{
					hashResult = sha512.ComputeHash(rawCertData);
				}

				Marshal.Copy(hashResult, 0, HashPtr, HashLength);
				return 1;
			}
			catch (Exception e)
			{
				DebugPrint("GetTlsChannelRemoteCertificateHash: Exception '{0}'.", e);
				return 0;
			}
		}

		/// <summary>
		/// Second half of a two-call pattern: the caller sizes Data using
		/// GetTlsChannelRemoteCertificateLength, then calls this to get the DER bytes and their
		/// count, or -1.
		/// </summary>
		public static int GetTlsChannelRemoteCertificate(IntPtr TlsChannelHandle, IntPtr Data, int Length)
		{
			try
			{
				var handle = GCHandle.FromIntPtr(TlsChannelHandle);
				var channel = (TlsChannel)handle.Target;
				if (!channel.IsAuthenticated)
				{
					DebugPrint("GetTlsChannelRemoteCertificate: TLS channel is not yet authenticated.");
					return -1;
				}

				byte[] rawCertData = channel.RemoteCertificate.GetRawCertData();

				// A larger buffer is accepted; only the first rawCertData.Length bytes are
				// written, and the return value tells the caller how many.
				if (Length < rawCertData.Length)
				{
					DebugPrint("GetTlsChannelRemoteCertificate: Length {0} is too short, required length is {1}.", Length, rawCertData.Length);
					return -1;
				}

				Marshal.Copy(rawCertData, 0, Data, rawCertData.Length);

				return rawCertData.Length;
			}
			catch (Exception e)
			{
				DebugPrint("GetTlsChannelRemoteCertificate: Exception '{0}'.", e);
				return -1;
			}
		}

		/// <summary>
		/// Returns the DER certificate length in bytes, or -1 before authentication or on error.
		/// </summary>
		public static int GetTlsChannelRemoteCertificateLength(IntPtr TlsChannelHandle)
		{
			try
			{
				var handle = GCHandle.FromIntPtr(TlsChannelHandle);
				var channel = (TlsChannel)handle.Target;
				if (!channel.IsAuthenticated)
				{
					DebugPrint("GetTlsChannelRemoteCertificateLength: TLS channel is not yet authenticated.");
					return -1;
				}

				byte[] rawCertData = channel.RemoteCertificate.GetRawCertData();

				return rawCertData.Length;
			}
			catch (Exception e)
			{
				DebugPrint("GetTlsChannelRemoteCertificateLength: Exception '{0}'.", e);
				return -1;
			}
		}

		/// <summary>
		/// Counts UTF-16 bytes, two per UTF-16 code unit with no terminator, so a 10-character
		/// string gives 20.
		/// </summary>
		public static int GetTlsChannelSecurityInformationLength(IntPtr TlsChannelHandle)
		{
			try
			{
				var handle = GCHandle.FromIntPtr(TlsChannelHandle);
				var channel = (TlsChannel)handle.Target;

				return Encoding.Unicode.GetByteCount(channel.TlsSecurityInfo);
			}
			catch (Exception e)
			{
				DebugPrint("GetTlsChannelSecurityInformationLength: Exception '{0}'.", e);
				return -1;
			}
		}

		public static int GetTlsChannelSecurityInformation(IntPtr TlsChannelHandle, IntPtr Data, int Length)
		{
			try
			{
				var handle = GCHandle.FromIntPtr(TlsChannelHandle);
				var channel = (TlsChannel)handle.Target;


				// GetBytes adds no null terminator, so the caller must rely on the returned length
				// rather than scanning for one.
				var secInfoData = Encoding.Unicode.GetBytes(channel.TlsSecurityInfo);

				if (Length < secInfoData.Length)
				{
					DebugPrint("GetTlsChannelSecurityInformation: Length {0} is too short, required length is {1}.", Length, secInfoData.Length);
					return -1;
				}

				DebugPrint("GetTlsChannelSecurityInformation: TLS security info is {0}.", channel.TlsSecurityInfo);
				Marshal.Copy(secInfoData, 0, Data, secInfoData.Length);

				return secInfoData.Length;
			}
			catch (Exception e)
			{
				DebugPrint("GetTlsChannelSecurityInformation: Exception '{0}'.", e);
				return -1;
			}
		}

		/// <summary>
		/// Copies up to Length bytes of decrypted data into Data and returns how many, or -1 on
		/// error.
		/// </summary>
		public static int ReadTlsChannelPlaintext(IntPtr TlsChannelHandle, IntPtr Data, Int32 Length)
		{
			try
			{
				var handle = GCHandle.FromIntPtr(TlsChannelHandle);
				var channel = (TlsChannel)handle.Target;
				// One scratch buffer is reused from index 0 on each pass because its contents are
				// copied out before the next dequeue.
				var buffer = new Byte[Length];
				int overallCopied = 0;

				// Trace with Length 100: the first dequeue returns 60, so 60 bytes go to Data+0
				// and Length drops to 40; the second returns 40, written at Data+60, Length hits 0
				// and 100 is returned. A dequeue of 0 ends the loop.
				int copied = 0;
				do
				{
					// Checked on every pass, so an error found after some bytes were copied still
					// returns -1 and the partial count is lost to the caller.
					if (channel.ChannelError)
					{
						DebugPrint("ReadTlsChannelPlaintext: TLS channel error.");
						return -1;
					}
					copied = channel.DequeueApplicationData(buffer, 0, Length);
					if (copied > 0)
					{
						Marshal.Copy(buffer, 0, Data + overallCopied, copied);
						overallCopied += copied;
						Length -= copied;
					}
					// Runs on every pass, even when nothing was dequeued, so the channel can
					// process queued input before the loop tests whether to continue.
					channel.DispatchEvents();
				} while (copied != 0 && Length != 0);

				return overallCopied;
			}
			catch (Exception e)
			{
				DebugPrint("ReadTlsChannelPlaintext: Exception '{0}'.", e);
				return -1;
			}
		}

		/// <summary>
		/// Copies the caller's bytes into a managed array, queues them for encryption and returns
		/// Length, meaning the whole block was accepted, or -1 on error.
		/// </summary>
		public static int WriteTlsChannelPlaintext(IntPtr TlsChannelHandle, IntPtr Data, Int32 Length)
		{
			try
			{
				var handle = GCHandle.FromIntPtr(TlsChannelHandle);
				var channel = (TlsChannel)handle.Target;
				var buffer = new byte[Length];

				if (channel.ChannelError)
				{
					DebugPrint("WriteTlsChannelPlaintext: TLS channel error.");
					return -1;
				}

				Marshal.Copy(Data, buffer, 0, Length);
				channel.EnqueueApplicationData(buffer, 0, Length);
				channel.DispatchEvents();

				// Checked again because the dispatch just run can move the channel into an error
				// state.
				if (channel.ChannelError)
				{
					DebugPrint("WriteTlsChannelPlaintext: TLS channel error (post dispatch).");
					return -1;
				}

				return Length;
			}
			catch (Exception e)
			{
				DebugPrint("WriteTlsChannelPlaintext: Exception '{0}'.", e);
				return -1;
			}
		}

		/// <summary>
		/// Drains encrypted bytes the channel has produced for the network into Data, using the
		/// same loop as the plaintext read.
		/// </summary>
		public static int ReadTlsChannelCiphertext(IntPtr TlsChannelHandle, IntPtr Data, Int32 Length)
		{
			try
			{
				var handle = GCHandle.FromIntPtr(TlsChannelHandle);
				var channel = (TlsChannel)handle.Target;
				var buffer = new Byte[Length];
				int overallCopied = 0;

				// Unlike the plaintext read, the error flag is checked once before the loop and
				// not again on later passes.
				if (channel.ChannelError)
				{
					DebugPrint("ReadTlsChannelCiphertext: TLS channel error.");
					return -1;
				}

				int copied = 0;
				do
				{
					copied = channel.DequeueTransportData(buffer, 0, Length);
					if (copied > 0)
					{
						Marshal.Copy(buffer, 0, Data + overallCopied, copied);
						overallCopied += copied;
						Length -= copied;
					}
					channel.DispatchEvents();
				} while (copied != 0 && Length != 0);

				return overallCopied;
			}
			catch (Exception e)
			{
				DebugPrint("ReadTlsChannelCiphertext: Exception '{0}'.", e);
				return -1;
			}
		}

		/// <summary>
		/// Hands bytes received from the network to the channel; the same before-and-after error
		/// checks as the plaintext write apply.
		/// </summary>
		public static int WriteTlsChannelCiphertext(IntPtr TlsChannelHandle, IntPtr Data, Int32 Length)
		{
			try
			{
				var handle = GCHandle.FromIntPtr(TlsChannelHandle);
				var channel = (TlsChannel)handle.Target;
				var buffer = new byte[Length];

				if (channel.ChannelError)
				{
					DebugPrint("WriteTlsChannelCiphertext: TLS channel error.");
					return -1;
				}

				Marshal.Copy(Data, buffer, 0, Length);
				channel.EnqueueTransportData(buffer, 0, Length);
				channel.DispatchEvents();

				if (channel.ChannelError)
				{
					DebugPrint("WriteTlsChannelCiphertext: TLS channel error (post-dispatch).");
					return -1;
				}

				return Length;
			}
			catch (Exception e)
			{
				DebugPrint("WriteTlsChannelCiphertext: Exception '{0}'.", e);
				return -1;
			}
		}

		/// <summary>
		/// Lets the native side drive handshake and queue processing without reading or writing
		/// data.
		/// </summary>
		public static void DispatchTlsChannelEvents(IntPtr TlsChannelHandle)
		{
			try
			{
				var handle = GCHandle.FromIntPtr(TlsChannelHandle);
				var channel = (TlsChannel)handle.Target;

				channel.DispatchEvents();
			}
			catch (Exception e)
			{
				DebugPrint("DispatchTlsChannelEvents: Exception '{0}'.", e);
			}
		}

		/// <summary>
		/// Replaces the shared signal address used by NotifyAsyncCompletion for all channels;
		/// passing zero turns the signal off.
		/// </summary>
		public static void SetAsyncCompletionSignalByte(IntPtr SignalByte)
		{
			AsyncCompletionSignalByte = SignalByte;
		}

		/// <summary>
		/// Makes a self-signed certificate with a new P-384 ECDSA key and a SHA-384 signature,
		/// writes it to two files and returns 1, or returns 0 on any failure.
		/// </summary>
		public static int CreateTlsCertificate(string CertificatePath, string Hostname)
		{
			try
			{
				using (var ecdsa = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP384))
				{
					// CertificateRequest is reached through reflection, so a runtime without it
					// makes the method return 0 instead of failing when the method is compiled.
					var certRequestType = Type.GetType("System.Security.Cryptography.X509Certificates.CertificateRequest, System.Core, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
					if (certRequestType == null)
					{
						DebugPrint("CreateTlsCertificate: No CertificateRequest (requires .NET Framework 4.7.2 or above)");
						return 0;
					}
					var certRequestCtor = certRequestType.GetConstructor(new Type[] { typeof(string), typeof(System.Security.Cryptography.ECDsa), typeof(System.Security.Cryptography.HashAlgorithmName) });
					if (certRequestCtor == null)
					{
						DebugPrint("CreateTlsCertificate: No CertificateRequest constructor (requires .NET Framework 4.7.2 or above)");
						return 0;
					}
					var createSelfSignedMethod = certRequestType.GetMethod("CreateSelfSigned", new Type[] { typeof(DateTimeOffset), typeof(DateTimeOffset) });
					if (createSelfSignedMethod == null)
					{
						DebugPrint("CreateTlsCertificate: No CertificateRequest CreateSelfSigned method (requires .NET Framework 4.7.2 or above)");
						return 0;
					}

					// Hostname is passed unchanged as the subject name string of the request.
					var certRequest = certRequestCtor.Invoke(new Object[] { Hostname, ecdsa, System.Security.Cryptography.HashAlgorithmName.SHA384 });
					if (certRequest == null)
					{
						DebugPrint("CreateTlsCertificate: Failed to construct CertificateRequest (requires .NET Framework 4.7.2 or above)");
						return 0;
					}

					// Validity runs from 60 seconds before now to 1000 years after now.
					var cert = ((System.Security.Cryptography.X509Certificates.X509Certificate2)(createSelfSignedMethod.Invoke(certRequest, new Object[] { DateTimeOffset.UtcNow.AddSeconds(-60), DateTimeOffset.UtcNow.AddYears(1000) })));
					using (cert)
					{
						// The .pfx export has no password and holds the certificate with its
						// private key; the .cer file holds only the DER certificate.
						System.IO.File.WriteAllBytes(CertificatePath + ".pfx", cert.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx));
						System.IO.File.WriteAllBytes(CertificatePath + ".cer", cert.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert));
					}
				}
				return 1;
			}
			catch (Exception e)
			{
				DebugPrint("CreateTlsCertificate: Exception '{0}'.", e);
				return 0;
			}
		}

		/// <summary>
		/// Hashes a certificate file the same way GetTlsChannelRemoteCertificateHash hashes a peer
		/// certificate, so the two 64-byte results can be compared directly.
		/// </summary>
		public static int GetTlsCertificateHash(string CertificatePath, IntPtr HashPtr, int HashLength)
		{
			try
			{
				if (HashLength != 64)
				{
					DebugPrint("GetTlsCertificateHash: HashLength {0} is not 64.\n", HashLength);
					return 0;
				}

				// The certificate is disposed when the block ends, after its raw data has been
				// read.
				using(var cert = new X509Certificate2(CertificatePath))
				{
					byte[] rawCertData = cert.GetRawCertData();

					byte[] hashResult = null;
					var sha512 = System.Security.Cryptography.CryptoConfig.CreateFromName("SHA512") as System.Security.Cryptography.HashAlgorithm;
					using (sha512)
					{
						hashResult = sha512.ComputeHash(rawCertData);
					}

					Marshal.Copy(hashResult, 0, HashPtr, HashLength);
					return 1;
				}
			}
			catch (Exception e)
			{
				DebugPrint("GetTlsCertificateHash: Exception '{0}'.", e);
				return 0;
			}
		}

		/// <summary>
		/// Other code in the assembly calls this to tell the native side that asynchronous work has
		/// completed.
		/// </summary>
		internal static void NotifyAsyncCompletion()
		{
			// Reads the shared field once, so the null check and the write use the same address
			// even if it is replaced concurrently.
			var signalByte = AsyncCompletionSignalByte;
			if (signalByte == IntPtr.Zero)
				return;

			Marshal.WriteByte(signalByte, 1);
		}

		/// <summary>
		/// Logs the presented certificate through DebugPrint before returning its result.
		/// </summary>
		private static bool CertificateCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			DebugPrint("CertificateCallback: Certificate: {0}", certificate);

			return true;
		}

		/// <summary>
		/// Kept in static fields so the delegates stay reachable; a function pointer from
		/// GetFunctionPointerForDelegate is invalid once its delegate is collected.
		/// </summary>
		private static NativeCreateClientTlsChannel          CreateClientTlsChannelDelegate          = new NativeCreateClientTlsChannel(CreateClientTlsChannel);
		private static NativeCreateServerTlsChannel          CreateServerTlsChannelDelegate          = new NativeCreateServerTlsChannel(CreateServerTlsChannel);
		private static NativeDeleteTlsChannel                DeleteTlsChannelDelegate                = new NativeDeleteTlsChannel(DeleteTlsChannel);
		private static NativeGetTlsChannelRemoteCertificateHash GetTlsChannelRemoteCertificateHashDelegate = new NativeGetTlsChannelRemoteCertificateHash(GetTlsChannelRemoteCertificateHash);
		private static NativeGetTlsChannelRemoteCertificate  GetTlsChannelRemoteCertificateDelegate  = new NativeGetTlsChannelRemoteCertificate(GetTlsChannelRemoteCertificate);
		private static NativeGetTlsChannelRemoteCertificateLength GetTlsChannelRemoteCertificateLengthDelegate = new NativeGetTlsChannelRemoteCertificateLength(GetTlsChannelRemoteCertificateLength);
		private static NativeGetTlsChannelSecurityInformationLength GetTlsChannelSecurityInformationLengthDelegate = new NativeGetTlsChannelSecurityInformationLength(GetTlsChannelSecurityInformationLength);
		private static NativeGetTlsChannelSecurityInformation GetTlsChannelSecurityInformationDelegate = new NativeGetTlsChannelSecurityInformation(GetTlsChannelSecurityInformation);
		private static NativeReadTlsChannelPlaintext         ReadTlsChannelPlaintextDelegate         = new NativeReadTlsChannelPlaintext(ReadTlsChannelPlaintext);
		private static NativeWriteTlsChannelPlaintext        WriteTlsChannelPlaintextDelegate        = new NativeWriteTlsChannelPlaintext(WriteTlsChannelPlaintext);
		private static NativeReadTlsChannelCiphertext        ReadTlsChannelCiphertextDelegate        = new NativeReadTlsChannelCiphertext(ReadTlsChannelCiphertext);
		private static NativeWriteTlsChannelCiphertext       WriteTlsChannelCiphertextDelegate       = new NativeWriteTlsChannelCiphertext(WriteTlsChannelCiphertext);
		private static NativeDispatchTlsChannelEvents        DispatchTlsChannelEventsDelegate        = new NativeDispatchTlsChannelEvents(DispatchTlsChannelEvents);
		private static NativeSetAsyncCompletionSignalByte    SetAsyncCompletionSignalByteDelegate    = new NativeSetAsyncCompletionSignalByte(SetAsyncCompletionSignalByte);
		private static NativeCreateTlsCertificate            CreateTlsCertificateDelegate            = new NativeCreateTlsCertificate(CreateTlsCertificate);
		private static NativeGetTlsCertificateHash           GetTlsCertificateHashDelegate           = new NativeGetTlsCertificateHash(GetTlsCertificateHash);
		/// <summary>
		/// Stays null until initialization finds a callback, and DebugPrint does nothing while it
		/// is null.
		/// </summary>
		private static NativeDebugTextOut                    DebugTextOut                            = null;
		private static IntPtr                                NativeContext                           = IntPtr.Zero;

		/// <summary>
		/// Returns 0 on success and -1 on any failure, including a missing DispatchTable key or a
		/// size mismatch. Example argument string: "DispatchTable=123456789", where the value is a
		/// decimal address.
		/// </summary>
		public static int InitializeNativeInterface(string ArgumentString)
		{
			try
			{
				var arguments = ParseKeyValueListString(ArgumentString);

				// Runs before any channel exists, so every channel is created with these switches
				// already set.
				EnableStrongTls();

				// Parse dispatch table
				IntPtr dispatchTablePtr = new IntPtr((long)Convert.ToUInt64(arguments["DispatchTable"]));

				// Reads the table's leading Size field before copying the whole struct, so a
				// mismatched layout is rejected before any other field is used.
				int structSize = Marshal.ReadInt32(dispatchTablePtr);
				if (structSize != Marshal.SizeOf(typeof(NATIVE_DISPATCH_TABLE)))
					return -1;

				var dispatchTableData = (NATIVE_DISPATCH_TABLE)Marshal.PtrToStructure(dispatchTablePtr, typeof(NATIVE_DISPATCH_TABLE));

				// The debug callback is set up before the export slots are filled, so DebugPrint
				// works in code that runs after this point.
				if (dispatchTableData.DebugTextOut != IntPtr.Zero)
					DebugTextOut = Marshal.GetDelegateForFunctionPointer<NativeDebugTextOut>(dispatchTableData.DebugTextOut);
				else
					DebugTextOut = null;

				NativeContext = dispatchTableData.NativeContext;

				dispatchTableData.CreateClientTlsChannel = Marshal.GetFunctionPointerForDelegate(CreateClientTlsChannelDelegate);
				dispatchTableData.CreateServerTlsChannel = Marshal.GetFunctionPointerForDelegate(CreateServerTlsChannelDelegate);
				dispatchTableData.DeleteTlsChannel = Marshal.GetFunctionPointerForDelegate(DeleteTlsChannelDelegate);
				dispatchTableData.GetTlsChannelRemoteCertificateHash = Marshal.GetFunctionPointerForDelegate(GetTlsChannelRemoteCertificateHashDelegate);
				dispatchTableData.GetTlsChannelRemoteCertificate = Marshal.GetFunctionPointerForDelegate(GetTlsChannelRemoteCertificateDelegate);
				dispatchTableData.GetTlsChannelRemoteCertificateLength = Marshal.GetFunctionPointerForDelegate(GetTlsChannelRemoteCertificateLengthDelegate);
				dispatchTableData.GetTlsChannelSecurityInformationLength = Marshal.GetFunctionPointerForDelegate(GetTlsChannelSecurityInformationLengthDelegate);
				dispatchTableData.GetTlsChannelSecurityInformation = Marshal.GetFunctionPointerForDelegate(GetTlsChannelSecurityInformationDelegate);
				dispatchTableData.ReadTlsChannelPlaintext = Marshal.GetFunctionPointerForDelegate(ReadTlsChannelPlaintextDelegate);
				dispatchTableData.WriteTlsChannelPlaintext = Marshal.GetFunctionPointerForDelegate(WriteTlsChannelPlaintextDelegate);
				dispatchTableData.ReadTlsChannelCiphertext = Marshal.GetFunctionPointerForDelegate(ReadTlsChannelCiphertextDelegate);
				dispatchTableData.WriteTlsChannelCiphertext = Marshal.GetFunctionPointerForDelegate(WriteTlsChannelCiphertextDelegate);
				dispatchTableData.DispatchTlsChannelEvents = Marshal.GetFunctionPointerForDelegate(DispatchTlsChannelEventsDelegate);
				dispatchTableData.SetAsyncCompletionSignalByte = Marshal.GetFunctionPointerForDelegate(SetAsyncCompletionSignalByteDelegate);
				dispatchTableData.CreateTlsCertificate = Marshal.GetFunctionPointerForDelegate(CreateTlsCertificateDelegate);
				dispatchTableData.GetTlsCertificateHash = Marshal.GetFunctionPointerForDelegate(GetTlsCertificateHashDelegate);

				// fDeleteOld is false because the table's memory belongs to the native caller and
				// holds only plain integers and pointers.
				Marshal.StructureToPtr(dispatchTableData, dispatchTablePtr, false);

				// Runs after the table is written back, so an exception here still returns -1
				// although the native table already holds the export pointers.
				CompileAllAssemblyCode(System.Reflection.Assembly.GetExecutingAssembly());

				return 0;
			}
			catch
			{
				return -1;
			}
		}

		/// <summary>
		/// Setting both switches to false keeps strong cryptography and the system default TLS
		/// versions enabled.
		/// </summary>
		private static void EnableStrongTls()
		{
			AppContext.SetSwitch("Switch.System.Net.DontEnableSchUseStrongCrypto", false);
			AppContext.SetSwitch("Switch.System.Net.DontEnableSystemDefaultTlsVersions", false);
		}

		/// <summary>
		/// Forces JIT compilation of every eligible constructor and method in every type of the
		/// assembly, nested types included, during initialization.
		/// </summary>
		private static void CompileAllAssemblyCode(System.Reflection.Assembly Asm)
		{
			var types = Asm.GetTypes();

			foreach (var type in types)
			{
				// Compile all methods, constructors, etc. in the type.
				var constructors = type.GetConstructors(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static);
				foreach (var constructor in constructors)
				{
					CompileMethod(Asm, constructor);
				}
				var methods = type.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static);
				foreach (var method in methods)
				{
					CompileMethod(Asm, method);
				}
			}
		}

		/// <summary>
		/// Skips abstract methods, which have no body, open generic methods, which need concrete
		/// type arguments first, and runtime-implemented methods such as delegate Invoke, which
		/// have no IL.
		/// </summary>
		private static void CompileMethod(System.Reflection.Assembly Asm, System.Reflection.MethodBase Method)
		{
			if (Method.IsAbstract)
				return;
			if (Method.ContainsGenericParameters)
				return;
			if ((Method.MethodImplementationFlags & System.Reflection.MethodImplAttributes.Runtime) != 0)
				return;

			RuntimeHelpers.PrepareMethod(Method.MethodHandle);
		}

		/// <summary>
		/// Splits on ';' and then at the first '=' of each element, so "A=1;B=x=y" gives A="1" and
		/// B="x=y". An empty input, a trailing ';' or any element without '=' throws, and a
		/// repeated key makes Add throw.
		/// </summary>
		private static Dictionary<string, string> ParseKeyValueListString(string KVLString)
		{
			var elements = KVLString.Split(';');
			var kvl = new Dictionary<string, string>();
			foreach (var el in elements)
			{
				int equalsIndex = el.IndexOf('=');
				if (equalsIndex == -1)
					throw new ApplicationException("Invalid argument key/value pair: " + el);

				var key = el.Substring(0, equalsIndex);
				var value = el.Substring(equalsIndex + 1);

				kvl.Add(key, value);
			}

			return kvl;
		}

		/// <summary>
		/// Formats the message and sends it to the native callback; formatting or callback
		/// exceptions are swallowed so logging never changes an export's result.
		/// </summary>
		internal static void DebugPrint(string Format, params object[] Args)
		{
			if (DebugTextOut == null)
				return;

			try
			{
				var msg = string.Format(Format, Args);
				DebugTextOut(NativeContext, msg);
			}
			catch
			{
				// do nothing
			}
		}
	}
}
