using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

/// <summary>
/// Hands out pointers to native memory, not to managed objects, so the garbage collector neither
/// moves nor frees them.
/// </summary>
public unsafe class ButtonEncryption
{
	private bool verbose;


	/// <summary>
	/// Rewrites the caller's buffer in place and returns the same pointer, so the caller gets no
	/// new memory to release. The input must be null-terminated. Input with no commas comes back
	/// unchanged. Example: "a,b,c" becomes "a\nb\nc".
	/// </summary>
	private unsafe sbyte* Reformat(sbyte* input)
   	{
	   sbyte*	a1;
	   sbyte* ret;
       a1 = Module.strchr(input, ',');
       while(a1 != null )
       {
		 *a1 = (sbyte)10;
         // Searching again from the byte just replaced visits each comma once, because that byte
         // is now a line feed, not a comma.
         a1 = Module.strchr(a1, ',');
 	   }
	   ret = input;
	   return ret;
	}

	/// <summary>
	/// Returns a new null-terminated native buffer of Length + 1 bytes. The caller owns it and must
	/// release it with Module.delete, since it came from the native new. Example: "abc" gives the 4
	/// bytes 'a', 'b', 'c', 0.
	/// </summary>
	private unsafe sbyte* StringToCharPtr(string value)
	{
		ushort a1;
		sbyte* ret;
		int  length = value.Length;
		ushort length2 = (ushort)(length + 1);
		ret = (sbyte*)Module.@new(length2);
		for (a1 = 0; a1 < length; ++a1)
		{
			// Each UTF-16 char is cut to its low 8 bits, so only ASCII text survives unchanged.
			ret[a1] = (sbyte)value[a1];
		}
		// strchr and strlen find the end of the text by this terminator.
		ret[length] = 0;
		sbyte* result = ret;
		return result;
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

}

/// <summary>
/// Declares native C runtime and OpenSSL routines that MethodImplOptions.Unmanaged binds to code in
/// the same mixed-mode image. SuppressUnmanagedCodeSecurity skips the runtime's permission check on
/// each call. PreserveSig passes native return values through unchanged, so failures do not become
/// exceptions. Callers must check the results themselves, such as null pointers, 0 from OpenSSL
/// calls, or ERR_get_error.
/// </summary>
internal class Module
{
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe void RSA_free(rsa_st* p0);
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe void X509_free(x509_st* p0);
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe void BIO_free_all(bio_st* p0);
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe void delete(void* p0);
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe int BIO_free(bio_st* p0);
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe bio_st* BIO_new_file(sbyte* p0, sbyte* p1);
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern void OPENSSL_add_all_algorithms_noconf();
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern void ERR_load_crypto_strings();
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe sbyte* strchr(sbyte* p0, int p1);
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe void* @new(uint p0);
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe void EVP_PKEY_free(evp_pkey_st* p0);
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe void PKCS7_free(pkcs7_st* p0);
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe void* memcpy(void* p0, void* p1, uint p2);
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe int PEM_write_bio_PKCS7(bio_st* p0, pkcs7_st* p1);
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe int PKCS7_dataFinal(pkcs7_st* p0, bio_st* p1);
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe int BIO_ctrl(bio_st* p0, int p1, int p2, void* p3);
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe uint strlen(sbyte* p0);
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe int BIO_write(bio_st* p0, void* p1, int p2);
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe bio_st* PKCS7_dataInit(pkcs7_st* p0, bio_st* p1);
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe bio_method_st* BIO_s_mem();
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe bio_st* BIO_new(bio_method_st* p0);
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe int PKCS7_add_certificate(pkcs7_st* p0, x509_st* p1);
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe pkcs7_recip_info_st* PKCS7_add_recipient(pkcs7_st* p0, x509_st* p1);
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe evp_cipher_st* EVP_des_ede3_cbc();
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe int PKCS7_set_cipher(pkcs7_st* p0, evp_cipher_st* p1);
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern uint ERR_get_error();
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe sbyte* ERR_error_string(uint p0, sbyte* p1);
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe asn1_object_st* OBJ_nid2obj(int p0);
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe int PKCS7_add_signed_attribute(pkcs7_signer_info_st* p0, int p1, int p2, void* p3);
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe env_md_st* EVP_sha1();
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe pkcs7_signer_info_st* PKCS7_add_signature(pkcs7_st* p0, x509_st* p1, evp_pkey_st* p2, env_md_st* p3);
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe int PKCS7_set_type(pkcs7_st* p0, int p1);
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe pkcs7_st* PKCS7_new();
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe int EVP_PKEY_set1_RSA(evp_pkey_st* p0, rsa_st* p1);
[MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity] public static extern unsafe evp_pkey_st* EVP_PKEY_new();
}
