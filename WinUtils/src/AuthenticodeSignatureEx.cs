using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace WinUtils
{
	/// <summary>
	/// One Authenticode signature of a file, with the signature nested in it, if any.
	/// </summary>
	public class AuthenticodeSignatureInfo
	{
		public X509Certificate2 SignerCertificate { get; set; }
		public AuthenticodeSignatureInfo NestedSignature { get; set; }
	}

	public static class AuthenticodeSignatureEx
	{
		const ushort WIN_CERT_TYPE_PKCS_SIGNED_DATA = 0x0002;
		const string NestedSignatureOid = "1.3.6.1.4.1.311.2.4.1";

		/// <summary>
		/// Reads the signatures in the certificate table of a PE file; none for an unsigned file.
		/// </summary>
		public static List<AuthenticodeSignatureInfo> GetAuthenticodeSignatures(string path)
		{
			List<AuthenticodeSignatureInfo> signatures = new List<AuthenticodeSignatureInfo>();
			byte[] file = File.ReadAllBytes(path);
			if (file.Length < 0x40 || file[0] != 'M' || file[1] != 'Z')
				return signatures;

			int pe = BitConverter.ToInt32(file, 0x3C);
			int optionalHeader = pe + 24;
			ushort magic = BitConverter.ToUInt16(file, optionalHeader);
			// The certificate table is data directory 4; its address is a file offset.
			int directory = optionalHeader + (magic == 0x20B ? 112 : 96) + 4 * 8;
			int offset = BitConverter.ToInt32(file, directory);
			int size = BitConverter.ToInt32(file, directory + 4);

			int end = offset + size;
			while (offset > 0 && offset + 8 <= end && end <= file.Length)
			{
				int length = BitConverter.ToInt32(file, offset);
				ushort type = BitConverter.ToUInt16(file, offset + 6);
				if (length <= 8) break;
				if (type == WIN_CERT_TYPE_PKCS_SIGNED_DATA)
					signatures.Add(Decode(file.Skip(offset + 8).Take(length - 8).ToArray()));
				// Entries are aligned on 8 bytes.
				offset += (length + 7) & ~7;
			}
			return signatures;
		}

		private static AuthenticodeSignatureInfo Decode(byte[] pkcs7)
		{
			SignedCms cms = new SignedCms();
			cms.Decode(pkcs7);
			SignerInfo signer = cms.SignerInfos[0];
			AuthenticodeSignatureInfo info = new AuthenticodeSignatureInfo { SignerCertificate = signer.Certificate };
			foreach (CryptographicAttributeObject attribute in signer.UnsignedAttributes)
			{
				if (attribute.Oid.Value == NestedSignatureOid && attribute.Values.Count > 0)
					info.NestedSignature = Decode(attribute.Values[0].RawData);
			}
			return info;
		}

		/// <summary>
		/// The raw signer certificate of a signed file, or null when the file is not signed.
		/// </summary>
		public static byte[] GetCertificate(this FileVersionInfo versionInfo)
		{
			try
			{
				return X509Certificate.CreateFromSignedFile(versionInfo.FileName).GetRawCertData();
			}
			catch (CryptographicException)
			{
				return null;
			}
		}
	}
}
