/*
 * Tests ButtonEncryption by signing and encrypting data with throwaway openssl key pairs, then
 * decrypting the PKCS7 output through libcrypto as the recipient would and comparing the plain
 * text. A second test checks that an unreadable input file is named in the exception message. The
 * key pairs are made once, when the static fields initialise, and every test shares them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

public class ButtonEncryptionTests
{
	// Two key pairs, made once by the openssl command in a temp folder.
	static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
	/// <summary>
	/// Declared after Dir because static fields initialise in text order and MakeKeyPair needs Dir
	/// set.
	/// </summary>
	static readonly string Signer = MakeKeyPair("signer");
	static readonly string Recipient = MakeKeyPair("recipient");

	static string MakeKeyPair(string name)
	{
		string prefix = Path.Combine(Dir, name);
		// Writes a self-signed certificate and an unencrypted key (-nodes), so both can be read
		// without a passphrase.
		Process openssl = Process.Start(new ProcessStartInfo("openssl",
			"req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=" + name + " -keyout " + prefix + "-key.pem -out " + prefix + "-cert.pem")
			{ UseShellExecute = false, RedirectStandardError = true });
		// Stderr is drained before waiting, so a full pipe cannot stall openssl and hang
		// WaitForExit.
		openssl.StandardError.ReadToEnd();
		openssl.WaitForExit();
		Assert.Equal(0, openssl.ExitCode);
		return prefix;
	}

	[Fact]
	public void SignAndEncryptGivesPemThatTheRecipientDecryptsToOnePairALine()
	{
		// Commas in the input come back as newlines in the decrypted content.
		Assert.Equal("a=1\nb=2\nc=3", SignAndDecrypt("a=1,b=2,c=3"));

		// Text of 65535 chars or more is longer than a 16-bit length can hold.
		string value = new string('x', 65529);
		Assert.Equal("a=" + value + "\nb=2", SignAndDecrypt("a=" + value + ",b=2"));
	}

	static string SignAndDecrypt(string data)
	{
		string pem = new ButtonEncryption().SignAndEncrypt(data, Signer + "-key.pem", Signer + "-cert.pem", Recipient + "-cert.pem");

		Assert.StartsWith("-----BEGIN PKCS7-----", pem);
		IntPtr p7 = Crypto.PEM_read_bio_PKCS7(Bio(pem), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
		IntPtr key = Crypto.PEM_read_bio_PrivateKey(Bio(File.ReadAllText(Recipient + "-key.pem")), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
		IntPtr cert = Crypto.PEM_read_bio_X509(Bio(File.ReadAllText(Recipient + "-cert.pem")), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
		// The recipient's key and certificate select and unwrap the content key; the result is a
		// BIO yielding the decrypted content, or zero on failure.
		IntPtr content = Crypto.PKCS7_dataDecode(p7, key, IntPtr.Zero, cert);
		Assert.NotEqual(IntPtr.Zero, content);
		StringBuilder text = new StringBuilder();
		byte[] buffer = new byte[4096];
		// Reads in 4096-byte chunks until BIO_read returns zero or less.
		for (int length; (length = Crypto.BIO_read(content, buffer, buffer.Length)) > 0; )
			text.Append(Encoding.ASCII.GetString(buffer, 0, length));
		return text.ToString();
	}

	// A memory BIO reads the text in place, so the text is copied to native memory that stays.
	static IntPtr Bio(string text)
	{
		// Length -1 makes OpenSSL measure the NUL-terminated string that StringToHGlobalAnsi
		// writes.
		return Crypto.BIO_new_mem_buf(Marshal.StringToHGlobalAnsi(text), -1);
	}

	[Fact]
	public void AFileThatIsMissingOrHoldsNoCertificateIsNamedInTheError()
	{
		string missing = Path.Combine(Dir, "missing-key.pem");
		Exception noKey = Assert.ThrowsAny<Exception>(() => new ButtonEncryption().SignAndEncrypt("a=1", missing, Signer + "-cert.pem", Recipient + "-cert.pem"));
		Assert.Contains(missing, noKey.Message);

		string notCert = Signer + "-key.pem";
		// The signer's key file is passed as the recipient certificate: it exists but holds no
		// certificate.
		Exception noCert = Assert.ThrowsAny<Exception>(() => new ButtonEncryption().SignAndEncrypt("a=1", Signer + "-key.pem", Signer + "-cert.pem", notCert));
		Assert.Contains(notCert, noCert.Message);
	}

	// libcrypto's routines that the recipient uses to decrypt.
	static class Crypto
	{
		[DllImport("libcrypto.so.3")] public static extern IntPtr BIO_new_mem_buf(IntPtr buf, int len);
		[DllImport("libcrypto.so.3")] public static extern IntPtr PEM_read_bio_PKCS7(IntPtr bp, IntPtr x, IntPtr cb, IntPtr u);
		[DllImport("libcrypto.so.3")] public static extern IntPtr PEM_read_bio_PrivateKey(IntPtr bp, IntPtr x, IntPtr cb, IntPtr u);
		[DllImport("libcrypto.so.3")] public static extern IntPtr PEM_read_bio_X509(IntPtr bp, IntPtr x, IntPtr cb, IntPtr u);
		[DllImport("libcrypto.so.3")] public static extern IntPtr PKCS7_dataDecode(IntPtr p7, IntPtr pkey, IntPtr inBio, IntPtr cert);
		[DllImport("libcrypto.so.3")] public static extern int BIO_read(IntPtr b, byte[] data, int dlen);
	}
}
