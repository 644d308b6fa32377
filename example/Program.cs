/*
 * Checks that four arguments are given, passes them to ButtonEncryption and writes its PEM result;
 * exits 2 on bad usage, 1 on any thrown error.
 */
using System;

// Signs and encrypts button data: <data> <key.pem> <cert.pem> <recipient-cert.pem> [-v]
public static class Program
{
	public static int Main(string[] args)
	{
		if (args.Length < 4)
		{
			Console.Error.WriteLine("usage: example <data> <key.pem> <cert.pem> <recipient-cert.pem> [-v]");
			return 2;
		}
		try
		{
			// Verbose output is on only when the fifth argument is exactly -v.
			ButtonEncryption encryption = new ButtonEncryption(args.Length > 4 && args[4] == "-v");
			Console.Write(encryption.SignAndEncrypt(args[0], args[1], args[2], args[3]));
			return 0;
		}
		catch (Exception e)
		{
			Console.Error.WriteLine(e.Message);
			return 1;
		}
	}
}
