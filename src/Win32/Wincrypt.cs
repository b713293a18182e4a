using System;
using System.Security.Cryptography.X509Certificates;

namespace Dawn.Win32
{
    public static class Wincrypt
    {
        // The DER SubjectPublicKeyInfo of the certificate, as CryptExportPublicKeyInfo + CryptEncodeObject give it,
        // taken straight from the certificate's encoding so it also works off Windows.
        public static byte[] ExportAsn1PublicKey(X509Certificate2 cert)
        {
            var der = cert.RawData;
            int pos = 0;
            ReadHeader(der, ref pos); // Certificate
            ReadHeader(der, ref pos); // TBSCertificate
            if (der[pos] == 0xA0)
            {
                Skip(der, ref pos); // [0] version
            }

            for (int i = 0; i < 5; i++)
            {
                Skip(der, ref pos); // serialNumber, signature, issuer, validity, subject
            }

            int start = pos;
            Skip(der, ref pos);
            var spki = new byte[pos - start];
            Array.Copy(der, start, spki, 0, spki.Length);
            return spki;
        }

        private static int ReadHeader(byte[] der, ref int pos)
        {
            pos++;
            int length = der[pos++];
            if (length > 0x7F)
            {
                int count = length & 0x7F;
                for (length = 0; count > 0; count--)
                {
                    length = (length << 8) | der[pos++];
                }
            }

            return length;
        }

        private static void Skip(byte[] der, ref int pos)
        {
            int length = ReadHeader(der, ref pos);
            pos += length;
        }
    }
}
