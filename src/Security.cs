/*
 * Checks a file's hash against a signature and copies files through streams. Both methods log
 * failures and return false instead of throwing.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using Daybreak.Core;

namespace Dawn
{
	public class Security
	{
		public static bool ValidateSignature(string file, string signature)
		{
            // Validate the signature against the hash of the file
            try
            {
                if (signature == null)
                {
                    return false;
                }

                string fileHash = Crypto.ComputeHash(null, file);

                // The signature is decrypted twice, once with the default arguments and once with
                // false passed, and a match against either result is accepted.
                return (fileHash == Crypto.DecryptSignature(signature)) ||
                       (fileHash == Crypto.DecryptSignature(signature, false));
            }
            catch (Exception e)
            {
                Lumberjack.Log(Lumberjack.Severity.Debug, e.ToString());
                return false;
            }
        }

		/** Safe stream based file copy */
		public static bool SecureCopy(string sourceFile, string destFile)
		{
			Lumberjack.Log(Lumberjack.Severity.Debug, String.Format("Stream-copying '{0}' to {1}'", sourceFile, destFile));
			try
			{
				const int bufferSize = 1024 * 1024;
				// FileShare.None stops other handles from opening the source during the copy.
				// FileMode.CreateNew makes the copy fail when the destination already exists
				// instead of overwriting it.
				using (var srcStream = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.None, bufferSize, FileOptions.SequentialScan))
				using (var dstStream = new FileStream(destFile, FileMode.CreateNew, FileAccess.Write))
				{
					int bytesRead;
					var buffer = new byte[bufferSize];

					while ((bytesRead = srcStream.Read(buffer, 0, bufferSize)) > 0)
					{
						dstStream.Write(buffer, 0, bytesRead);
					}
				}
			}
			catch (Exception e)
			{
				Lumberjack.Log(Lumberjack.Severity.Error, String.Format("Error stream-copying '{0}' to {1}': {2}", sourceFile, destFile, e.Message));
				return false;
			}

			return true;
		}
	}
}
