/*
 * Builds a signed and encrypted PKCS7 message from comma-separated text by calling OpenSSL's
 * libcrypto through P/Invoke. SignAndEncrypt copies the managed string into a native buffer and
 * turns its commas into newlines. It then loads the signer's RSA key and both certificates from
 * PEM files, builds the PKCS7 structure, streams the data through it and returns the result as PEM
 * text. Check tests each native result and throws with OpenSSL's error text on failure, and a
 * finally block frees every native object created so far. Module declares the native routines, and
 * the empty structs give each OpenSSL handle its own pointer type.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

/// <summary>
/// Its only state is the verbose flag, and each SignAndEncrypt call allocates and frees its own
/// native objects.
/// </summary>
public unsafe class ButtonEncryption
{
	/// <summary>
	/// When true, Check prints a line for each step that succeeds.
	/// </summary>
	private bool verbose;


	/// <summary>
	/// Rewrites the zero-terminated buffer in place and returns the same pointer, so "a=1,b=2"
	/// becomes "a=1\nb=2". Searching again from the replaced character works because that character
	/// is no longer a comma.
	/// </summary>
	private unsafe sbyte* Reformat(sbyte* input)
	{
		sbyte* comma;
		comma = Module.strchr(input, ',');
		while (comma != null)
		{
			*comma = (sbyte)'\n';
			comma = Module.strchr(comma, ',');
		}
		return input;
	}

	/// <summary>
	/// Allocates length + 1 bytes with native new, copies each char's low eight bits and appends a
	/// zero terminator so strchr and strlen can walk it. For "ab" it writes 97, 98, 0. The caller
	/// frees the buffer with Module.delete.
	/// </summary>
	private unsafe sbyte* StringToCharPtr(string value)
	{
		int i;
		sbyte* ret;
		int  length = value.Length;
		uint size = (uint)(length + 1);
		ret = (sbyte*)Module.@new(size);
		for (i = 0; i < length; ++i)
		{
			ret[i] = (sbyte)value[i];
		}
		ret[length] = 0;
		return ret;
	}

	// constructor with verbose parameter....
	public ButtonEncryption([MarshalAs(UnmanagedType.U1)] bool bVerbose)
	{
		verbose = bVerbose;
	}

	// default constructor
	public ButtonEncryption()
	{
		verbose = false;
	}

	/// <summary>
	/// Signs the button data with the signer's key and certificate and encrypts it for the
	/// recipient's certificate, as a PKCS7 signed-and-enveloped message in PEM text. The data's
	/// comma-separated pairs are signed one a line. Throws, naming the step, when one fails.
	/// </summary>
	public unsafe string SignAndEncrypt(string txt, string keyPath, string certPath, string recipientCertPath)
	{
		sbyte* data = null;
		rsa_st* rsa = null;
		x509_st* cert = null;
		x509_st* recipientCert = null;
		evp_pkey_st* pkey = null;
		pkcs7_st* p7 = null;
		bio_st* p7bio = null;
		bio_st* memBio = null;
		try
		{
			// Reformat returns the pointer StringToCharPtr allocated, so freeing data in finally
			// releases that buffer.
			data = Reformat(StringToCharPtr(txt));
			// Each reader throws through Check on failure, and objects already assigned are still
			// freed in finally.
			rsa = ReadKey(keyPath);
			cert = ReadCertificate(certPath);
			recipientCert = ReadCertificate(recipientCertPath);
			pkey = Module.EVP_PKEY_new();
			// EVP_PKEY_set1_RSA takes its own reference to the key, which is why pkey and rsa are
			// both freed below.
			Check(pkey != null && Module.EVP_PKEY_set1_RSA(pkey, rsa) > 0, "Make the signing key");
			p7 = Module.PKCS7_new();
			Check(p7 != null && Module.PKCS7_set_type(p7, NID_pkcs7_signedAndEnveloped) > 0, "Make the PKCS7");
			pkcs7_signer_info_st* signer = Module.PKCS7_add_signature(p7, cert, pkey, Module.EVP_sha1());
			Check(signer != null, "Add the signature");
			// The content-type attribute is signed along with the data.
			Check(Module.PKCS7_add_signed_attribute(signer, NID_pkcs9_contentType, V_ASN1_OBJECT, Module.OBJ_nid2obj(NID_pkcs7_data)) > 0, "Add the content type");
			// The cipher has to be set before PKCS7_dataInit, which builds the encrypting BIO from
			// it.
			Check(Module.PKCS7_set_cipher(p7, Module.EVP_des_ede3_cbc()) > 0, "Set the cipher");
			Check(Module.PKCS7_add_recipient(p7, recipientCert) != null, "Add the recipient");
			Check(Module.PKCS7_add_certificate(p7, cert) > 0, "Add the signer's certificate");
			// Returns a BIO chain that digests and encrypts whatever is written into it. The null
			// argument lets OpenSSL create its own output BIO.
			p7bio = Module.PKCS7_dataInit(p7, null);
			Check(p7bio != null, "Start the content");
			// Writes strlen bytes, so the terminator is left out.
			Check(Module.BIO_write(p7bio, data, (int)Module.strlen(data)) > 0, "Write the content");
			// Pushes any buffered bytes through the chain before dataFinal reads the result.
			Check(Module.BIO_ctrl(p7bio, BIO_CTRL_FLUSH, 0, null) > 0, "Flush the content");
			// Computes the signature and stores the encrypted content in p7.
			Check(Module.PKCS7_dataFinal(p7, p7bio) > 0, "Finish the content");
			memBio = Module.BIO_new(Module.BIO_s_mem());
			Check(memBio != null && Module.PEM_write_bio_PKCS7(memBio, p7) > 0, "Write the PEM");
			sbyte* pem;
			// For a memory BIO, BIO_CTRL_INFO points pem at the BIO's own buffer and returns its
			// byte count, and the string is built from that count, not from a terminator.
			int length = Module.BIO_ctrl(memBio, BIO_CTRL_INFO, 0, &pem);
			// The string copies the bytes here, before finally frees memBio and its buffer.
			return new string(pem, 0, length);
		}
		finally
		{
			// Objects are freed in reverse order of creation, each guarded by a null test because
			// a throw can stop at any step. p7bio is freed with BIO_free_all because it is a
			// chain.
			if (memBio != null) Module.BIO_free(memBio);
			if (p7bio != null) Module.BIO_free_all(p7bio);
			if (p7 != null) Module.PKCS7_free(p7);
			if (pkey != null) Module.EVP_PKEY_free(pkey);
			if (recipientCert != null) Module.X509_free(recipientCert);
			if (cert != null) Module.X509_free(cert);
			if (rsa != null) Module.RSA_free(rsa);
			if (data != null) Module.delete(data);
		}
	}

	// OpenSSL's numbers for the object ids, ASN.1 type and BIO controls used above.
	private const int NID_pkcs7_data = 21;
	private const int NID_pkcs7_signedAndEnveloped = 24;
	private const int NID_pkcs9_contentType = 50;
	private const int V_ASN1_OBJECT = 6;
	private const int BIO_CTRL_INFO = 3;
	private const int BIO_CTRL_FLUSH = 11;

	/// <summary>
	/// Throws when a native step failed, with OpenSSL's last error; in verbose mode, tells of a
	/// step that succeeded.
	/// </summary>
	private unsafe void Check(bool ok, string step)
	{
		if (!ok)
		{
			// ERR_get_error removes the oldest queued error. With a null buffer, ERR_error_string
			// writes into a static one, so its text is copied into a managed string at once.
			throw new Exception(step + " failed: " + new string(Module.ERR_error_string(Module.ERR_get_error(), null)));
		}
		if (verbose)
		{
			Console.WriteLine(step + ": done");
		}
	}

	// Opens a file for reading; the caller frees the BIO.
	private unsafe bio_st* OpenFile(string path)
	{
		// Both native strings are freed right after BIO_new_file, before Check can throw, so they
		// are released on either outcome.
		sbyte* name = StringToCharPtr(path);
		sbyte* mode = StringToCharPtr("r");
		bio_st* bio = Module.BIO_new_file(name, mode);
		Module.delete(name);
		Module.delete(mode);
		Check(bio != null, "Open " + path);
		return bio;
	}

	// Reads a PEM certificate; the caller frees it with X509_free.
	private unsafe x509_st* ReadCertificate(string path)
	{
		bio_st* bio = OpenFile(path);
		// The nulls mean no existing object to reuse and no pass-phrase callback or data.
		x509_st* cert = Module.PEM_read_bio_X509(bio, null, null, null);
		// The BIO is freed before Check, so it is released even when reading fails.
		Module.BIO_free(bio);
		Check(cert != null, "Read the certificate in " + path);
		return cert;
	}

	// Reads a PEM RSA private key with no pass phrase; the caller frees it with RSA_free.
	private unsafe rsa_st* ReadKey(string path)
	{
		bio_st* bio = OpenFile(path);
		// Called with the same null arguments as PEM_read_bio_X509.
		rsa_st* key = Module.PEM_read_bio_RSAPrivateKey(bio, null, null, null);
		// As in ReadCertificate, the file BIO is released before any throw.
		Module.BIO_free(bio);
		Check(key != null, "Read the private key in " + path);
		return key;
	}

}

/// <summary>
/// Declares native C runtime and OpenSSL routines that MethodImplOptions.Unmanaged binds to code in
/// the same mixed-mode image. SuppressUnmanagedCodeSecurity skips the runtime's permission check on
/// each call. PreserveSig passes native return values through unchanged, so failures do not become
/// exceptions. Callers must check the results themselves, such as null pointers, 0 from OpenSSL
/// calls, or ERR_get_error.
/// Here there is no mixed-mode image: under Mono the DllImport above each line binds it to
/// libcrypto.so.3, the C library or libstdc++.so.6.
/// </summary>
internal class Module
{
[DllImport("libcrypto.so.3")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe void RSA_free(rsa_st* p0);
[DllImport("libcrypto.so.3")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe void X509_free(x509_st* p0);
[DllImport("libcrypto.so.3")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe void BIO_free_all(bio_st* p0);
[DllImport("libstdc++.so.6", EntryPoint = "_ZdlPv")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe void delete(void* p0);
[DllImport("libcrypto.so.3")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe int BIO_free(bio_st* p0);
[DllImport("libcrypto.so.3")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe bio_st* BIO_new_file(sbyte* p0, sbyte* p1);
[DllImport("libcrypto.so.3")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern void OPENSSL_add_all_algorithms_noconf();
[DllImport("libcrypto.so.3")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern void ERR_load_crypto_strings();
[DllImport("libc")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe sbyte* strchr(sbyte* p0, int p1);
/// <summary>
/// Allocates the native buffers that StringToCharPtr fills.
/// </summary>
[DllImport("libstdc++.so.6", EntryPoint = "_Znwm")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe void* @new(uint p0);
[DllImport("libcrypto.so.3")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe void EVP_PKEY_free(evp_pkey_st* p0);
[DllImport("libcrypto.so.3")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe void PKCS7_free(pkcs7_st* p0);
[DllImport("libc")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe void* memcpy(void* p0, void* p1, uint p2);
[DllImport("libcrypto.so.3")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe int PEM_write_bio_PKCS7(bio_st* p0, pkcs7_st* p1);
[DllImport("libcrypto.so.3")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe int PKCS7_dataFinal(pkcs7_st* p0, bio_st* p1);
/// <summary>
/// SignAndEncrypt uses it both to flush and to query a memory BIO. What p2 and p3 mean depends on
/// the command in p1.
/// </summary>
[DllImport("libcrypto.so.3")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe int BIO_ctrl(bio_st* p0, int p1, int p2, void* p3);
[DllImport("libc")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe uint strlen(sbyte* p0);
/// <summary>
/// Returns the number of bytes written, and Check treats zero or less as failure.
/// </summary>
[DllImport("libcrypto.so.3")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe int BIO_write(bio_st* p0, void* p1, int p2);
[DllImport("libcrypto.so.3")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe bio_st* PKCS7_dataInit(pkcs7_st* p0, bio_st* p1);
[DllImport("libcrypto.so.3")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe bio_method_st* BIO_s_mem();
[DllImport("libcrypto.so.3")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe bio_st* BIO_new(bio_method_st* p0);
[DllImport("libcrypto.so.3")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe int PKCS7_add_certificate(pkcs7_st* p0, x509_st* p1);
/// <summary>
/// The recipient info also belongs to p7, and SignAndEncrypt only tests it for null.
/// </summary>
[DllImport("libcrypto.so.3")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe pkcs7_recip_info_st* PKCS7_add_recipient(pkcs7_st* p0, x509_st* p1);
[DllImport("libcrypto.so.3")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe evp_cipher_st* EVP_des_ede3_cbc();
[DllImport("libcrypto.so.3")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe int PKCS7_set_cipher(pkcs7_st* p0, evp_cipher_st* p1);
/// <summary>
/// Reads the calling thread's OpenSSL error queue.
/// </summary>
[DllImport("libcrypto.so.3")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern uint ERR_get_error();
/// <summary>
/// Check passes null for p1 and copies the returned text at once.
/// </summary>
[DllImport("libcrypto.so.3")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe sbyte* ERR_error_string(uint p0, sbyte* p1);
[DllImport("libcrypto.so.3")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe asn1_object_st* OBJ_nid2obj(int p0);
[DllImport("libcrypto.so.3")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe int PKCS7_add_signed_attribute(pkcs7_signer_info_st* p0, int p1, int p2, void* p3);
[DllImport("libcrypto.so.3")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe env_md_st* EVP_sha1();
/// <summary>
/// The returned signer info belongs to p7 and is freed with it, so it is never freed on its own.
/// </summary>
[DllImport("libcrypto.so.3")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe pkcs7_signer_info_st* PKCS7_add_signature(pkcs7_st* p0, x509_st* p1, evp_pkey_st* p2, env_md_st* p3);
[DllImport("libcrypto.so.3")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe int PKCS7_set_type(pkcs7_st* p0, int p1);
[DllImport("libcrypto.so.3")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe pkcs7_st* PKCS7_new();
[DllImport("libcrypto.so.3")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe int EVP_PKEY_set1_RSA(evp_pkey_st* p0, rsa_st* p1);
[DllImport("libcrypto.so.3")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe evp_pkey_st* EVP_PKEY_new();
/// <summary>
/// A null result means the file held no readable certificate. ReadCertificate turns that into a
/// thrown exception through Check.
/// </summary>
[DllImport("libcrypto.so.3")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe x509_st* PEM_read_bio_X509(bio_st* p0, x509_st** p1, void* p2, void* p3);
[DllImport("libcrypto.so.3")]
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe rsa_st* PEM_read_bio_RSAPrivateKey(bio_st* p0, rsa_st** p1, void* p2, void* p3);
}

// OpenSSL's structures, which this library only points to.
internal struct rsa_st { }
/// <summary>
/// As empty unmanaged structs they only give each handle its own pointer type, so passing an
/// x509_st* where a bio_st* is expected fails to compile.
/// </summary>
internal struct x509_st { }
internal struct bio_st { }
internal struct bio_method_st { }
internal struct evp_pkey_st { }
internal struct evp_cipher_st { }
internal struct env_md_st { }
internal struct pkcs7_st { }
internal struct pkcs7_signer_info_st { }
internal struct pkcs7_recip_info_st { }
internal struct asn1_object_st { }
