/*
 * Extension helpers used across the program: query-string editing on Uri values, a typed key check
 * on string-keyed dictionaries, suffix enforcement on strings, text dumps of X.509 certificates
 * and chains, reordering of a security descriptor's DACL, and list chunking. The helpers are
 * independent, except that the chain dump reuses the certificate dump and the DACL routine logs
 * through Lumberjack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using Daybreak.Core;

namespace Dawn
{
	public static class Extensions
	{
		public static Uri AddAccessToken(this Uri uri)
		{
          // Goes through AddQueryParameter, so any query already on the URI is kept.
          return uri.AddQueryParameter("access_token", "OC|YOUR_APP_ID|");
		}

		public static Uri AddQueryParameter(this Uri uri, string parameter, string value)
		{
			var builder = new UriBuilder(uri);
			// The existing query is parsed into a collection so the new pair is encoded together
			// with the rest when turned back into text; a name already present gains a second
			// value rather than being replaced.
			var query = HttpUtility.ParseQueryString(uri.Query);
			query.Add(parameter, value);
			builder.Query = query.ToString();
			return builder.Uri;
		}

		/// <summary>
		/// Returns true if the dictionary contains a key of the specified type and name.
		/// </summary>
		/// <param name="dictionary">The dictionary.</param>
		/// <param name="key">The key to check.</param>
		/// <param name="type">The type that the value must be.</param>
		public static bool ContainsKeyOfType(this Dictionary<string, object> dictionary, string key, Type type)
		{
			if (!dictionary.ContainsKey(key))
			{
				return false;
			}
			dynamic value = dictionary[key];
			// A key mapped to null counts as absent, so this is true only when a value exists and
			// is an instance of the type or a subclass of it.
			return value != null && type.IsInstanceOfType(value);
		}

		public static string EnsureSuffix(this string text, string suffix)
		{
			// For example, "path" with suffix "/" gives "path/", while "path/" comes back
			// unchanged.
			if (!text.EndsWith(suffix))
			{
				return text + suffix;
			}
			else
			{
				return text;
			}
		}

		public static string PrettyPrint(this X509Certificate2 cert)
		{
			var str = "";
			str += "\t[Subject] " + cert.SubjectName.Name + Environment.NewLine;
			str += "\t[Issuer] " + cert.IssuerName.Name + Environment.NewLine;
			str += "\t[Serial Number] " + cert.SerialNumber + Environment.NewLine;
			str += "\t[Not Before] " + cert.NotBefore + Environment.NewLine;
			str += "\t[Not After] " + cert.NotAfter + Environment.NewLine;
			str += "\t[Thumbprint] " + cert.Thumbprint + Environment.NewLine;
			return str;
		}

		public static string PrettyPrint(this X509Chain chain)
		{
			var str = "";
			var i = 0;
			// Elements are numbered from 0, each heading followed by its certificate's
			// tab-indented lines.
			foreach (var elt in chain.ChainElements)
			{
				str += "Chain element " + i + ":" + Environment.NewLine;
				str += PrettyPrint(elt.Certificate);
				++i;
			}
			return str;
		}

		public static void CanonicalizeDacl(this NativeObjectSecurity objectSecurity)
		{
			if (objectSecurity.AreAccessRulesCanonical)
			{
				return;
			}

			var descriptor = new RawSecurityDescriptor(objectSecurity.GetSecurityDescriptorSddlForm(AccessControlSections.Access));
			var denyRules = new List<CommonAce>();
			var denyObjectRules = new List<CommonAce>();
			var allowRules = new List<CommonAce>();
			var inheritedRules = new List<CommonAce>();
			var allowObjectRules = new List<CommonAce>();

			foreach (CommonAce rule in descriptor.DiscretionaryAcl)
			{
				if ((rule.AceFlags & AceFlags.Inherited) == AceFlags.Inherited)
				{
					inheritedRules.Add(rule);
					continue;
				}

				switch (rule.AceType)
				{
					case AceType.AccessAllowed:
						allowRules.Add(rule);
						break;
					case AceType.AccessDenied:
						denyRules.Add(rule);
						break;
					case AceType.AccessAllowedObject:
						allowObjectRules.Add(rule);
						break;
					case AceType.AccessDeniedObject:
						denyObjectRules.Add(rule);
						break;
				}
			}

			// aceIndex counts the entries placed, in the order explicit deny, deny-object,
			// explicit allow, allow-object, then inherited.
			var aceIndex = 0;
			var newDacl = new RawAcl(descriptor.DiscretionaryAcl.Revision, descriptor.DiscretionaryAcl.Count);

			denyRules.ForEach(x => newDacl.InsertAce(aceIndex++, x));
			denyObjectRules.ForEach(x => newDacl.InsertAce(aceIndex++, x));
			allowRules.ForEach(x => newDacl.InsertAce(aceIndex++, x));
			allowObjectRules.ForEach(x => newDacl.InsertAce(aceIndex++, x));
			inheritedRules.ForEach(x => newDacl.InsertAce(aceIndex++, x));

			// Entries of a type not sorted into a list are never placed, so a count short of the
			// original means writing back would drop them; the descriptor is then left as it was.
			if (aceIndex != descriptor.DiscretionaryAcl.Count)
			{
				Lumberjack.Log(Lumberjack.Severity.Error, "DACL cannot be canonicalized since it would potentially result in a loss of information");
				return;
			}

			descriptor.DiscretionaryAcl = newDacl;

			objectSecurity.SetSecurityDescriptorSddlForm(descriptor.GetSddlForm(AccessControlSections.Access), AccessControlSections.Access);
		}

		public static List<List<T>> ChunkBy<T>(this List<T> source, int chunkSize)
		{
			// Items are grouped by index divided by chunkSize, so five items with chunkSize 2 give
			// [a,b], [c,d], [e]; chunkSize must be positive, since zero divides by zero.
			return source
				.Select((x, i) => new { Index = i, Value = x })
				.GroupBy(x => x.Index / chunkSize)
				.Select(x => x.Select(v => v.Value).ToList())
				.ToList();
		}
	}
}
