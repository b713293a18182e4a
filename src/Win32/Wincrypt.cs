/*
 * Extracts a certificate's SubjectPublicKeyInfo by walking its DER encoding, and checks a file's
 * Authenticode signature with WinVerifyTrust. In the DER walk, ReadHeader steps past a tag and
 * length and returns the content length, and Skip also steps past the content. The signature check
 * copies the file info into unmanaged memory, points the trust data at it, and frees it after the
 * call.
 */
using System;
using System.Runtime.InteropServices;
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
            // ReadHeader enters a SEQUENCE without skipping its content, so pos ends up on its
            // first child.
            ReadHeader(der, ref pos); // Certificate
            ReadHeader(der, ref pos); // TBSCertificate
            // The version field is optional and, when present, carries the context tag [0], which
            // is byte 0xA0; version 1 certificates omit it.
            if (der[pos] == 0xA0)
            {
                Skip(der, ref pos); // [0] version
            }

            for (int i = 0; i < 5; i++)
            {
                Skip(der, ref pos); // serialNumber, signature, issuer, validity, subject
            }

            // pos now points at subjectPublicKeyInfo, and the bytes from start to the end of its
            // content are the whole element, tag and length included.
            int start = pos;
            Skip(der, ref pos);
            var spki = new byte[pos - start];
            Array.Copy(der, start, spki, 0, spki.Length);
            return spki;
        }

        // WINTRUST_ACTION_GENERIC_VERIFY_V2: the Authenticode policy.
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WintrustFileInfo
        {
            /// <summary>
            /// cbStruct is set from the marshalled size, which the API uses to tell which layout it
            /// was given.
            /// </summary>
            public uint cbStruct = (uint)Marshal.SizeOf(typeof(WintrustFileInfo));
            public string pcwszFilePath;
            public IntPtr hFile = IntPtr.Zero;
            public IntPtr pgKnownSubject = IntPtr.Zero;
        }

        [StructLayout(LayoutKind.Sequential)]
        private class WintrustData
        {
            public uint cbStruct = (uint)Marshal.SizeOf(typeof(WintrustData));
            public IntPtr pPolicyCallbackData = IntPtr.Zero;
            public IntPtr pSIPClientData = IntPtr.Zero;
            public uint dwUIChoice = 2; // WTD_UI_NONE
            public uint fdwRevocationChecks = 0; // WTD_REVOKE_NONE
            public uint dwUnionChoice = 1; // WTD_CHOICE_FILE
            public IntPtr pFile;
            public uint dwStateAction = 0; // WTD_STATEACTION_IGNORE
            public IntPtr hWVTStateData = IntPtr.Zero;
            public IntPtr pwszURLReference = IntPtr.Zero;
            public uint dwProvFlags = 0;
            public uint dwUIContext = 0;
            public IntPtr pSignatureSettings = IntPtr.Zero;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, WintrustData data);

        // True when the file's Authenticode signature over its content is valid (WinVerifyTrust).
        public static bool VerifyFileSignature(string path)
        {
            var fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WintrustFileInfo)));
            try
            {
                // The block is freshly allocated, so there is no old structure to free first
                // (false).
                Marshal.StructureToPtr(new WintrustFileInfo { pcwszFilePath = path }, fileInfo, false);
                try
                {
                    // Only a return of zero counts as valid; every error code, such as for an
                    // unsigned or altered file, gives false.
                    return WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, new WintrustData { pFile = fileInfo }) == 0;
                }
                finally
                {
                    // DestroyStructure frees the unmanaged copy of the path string that
                    // StructureToPtr allocated, before the block itself is freed.
                    Marshal.DestroyStructure(fileInfo, typeof(WintrustFileInfo));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(fileInfo);
            }
        }

        private static int ReadHeader(byte[] der, ref int pos)
        {
            // Steps over a one-byte tag.
            pos++;
            int length = der[pos++];
            // In the short form, a single byte below 0x80 is the length. In the long form, the low
            // seven bits count the big-endian length bytes that follow. For example, 82 01 F4
            // gives a count of 2 and a length of 0x01F4 = 500.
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
            // Leaves pos on the tag of the next sibling element.
            pos += length;
        }
    }
}
