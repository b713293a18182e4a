/*
 * Loads translation tables for a locale from JSON resources embedded in the assembly and answers
 * string lookups from them. Initialise picks a locale at startup and hands it to SetLocale, which
 * rebuilds the per-project cache under the write lock; LookupTranslation reads that cache under
 * the read lock, so a lookup never sees a half-built table.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Web.Script.Serialization;
using System.Text;
using System.Threading;
using Daybreak.Core;
using System.Globalization;

namespace Dawn
{
	public static class Localisation
	{
		public static string SelectedBcpLocale { get; private set; }
		public static string SelectedFbtLocale { get; private set; }
		private static readonly ReaderWriterLockSlim Lock = new ReaderWriterLockSlim();
		private static Dictionary<string, Dictionary<string, string>> _translationCache = null;

		public static void Initialise(Flags flags)
		{
			// If there was an explicit locale set externally, use that.
			if (flags.LocaleOverride != null)
			{
				SetLocale(flags.LocaleOverride);
			}
			// Otherwise, if we have one saved, use that.
			else if(Constants.GetLanguageTag() is string localeTag)
			{
				SetLocale(localeTag);
			}
			// Otherwise, if localisation is enabled, pick the best match for the system's locale.
			else if (FeatureFlags.LocalisationEnabled)
			{
				SetLocale(Locales.GetSupportedLocaleForLocaleString(CultureInfo.CurrentCulture.Name));
			}
			// Otherwise, use the default.
			else
			{
				SetLocale("en-US");
			}
		}

		public static void SetLocale(string bcp47locale)
		{
			Lock.EnterWriteLock();
			try
			{
				// An unknown locale throws here and is caught below: it is logged, the cache is
				// cleared and the selected locale properties keep their previous values, so every
				// lookup falls back to the original text.
				if (!Locales.All.ContainsKey(bcp47locale))
				{
					throw new ArgumentException($"Locale '{bcp47locale}' is invalid!");
				}
				var fbtlocale = Locales.All[bcp47locale].Item1;

				Lumberjack.Log(Lumberjack.Severity.Debug, $"Setting locale to '{fbtlocale}'.");

				_translationCache = null;
				var resultCache = new Dictionary<string, Dictionary<string, string>>();
				foreach (var project in fb.Projects.All)
				{
					// Hyphens in project names become underscores, so project "a-b" with locale
					// "x" loads "Dawn.Assets.i18n.a_b.x.json".
					var jsonName = $"Dawn.Assets.i18n.{project.Replace('-', '_')}.{fbtlocale}.json";
					using (Stream tlStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(jsonName))
					{
						// A missing resource skips only that project; the others still load.
						if (tlStream == null)
						{
							Lumberjack.Log(Lumberjack.Severity.Error, $"Failed to load {project} translations for locale '{fbtlocale}'!");
							continue;
						}

						using (StreamReader tlReader = new StreamReader(tlStream, Encoding.UTF8))
						{
							string json = tlReader.ReadToEnd();
							resultCache[project] = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(json);
						}
					}
				}
				// The new cache is published only after every project has been read.
				_translationCache = resultCache;

				SelectedBcpLocale = bcp47locale;
				SelectedFbtLocale = fbtlocale;
			}
			catch (Exception e)
			{
				Lumberjack.Log(Lumberjack.Severity.Error, $"Exception setting locale!{Environment.NewLine}{e}");
				_translationCache = null;
			}
			finally
			{
				Lock.ExitWriteLock();
			}
		}

		public static string LookupTranslation(string original, string description, string project)
		{
			Lock.EnterReadLock();
			try
			{
				// The key joins original and description with no separator, matching how the JSON
				// tables are keyed.
				var lookupKey = original + description;
				var result = _translationCache != null
					&& _translationCache.ContainsKey(project)
					&& _translationCache[project].ContainsKey(lookupKey)
					? _translationCache[project][lookupKey]
					: null;
				// A missing cache, project or key all return the original text with a warning.
				if (result == null)
				{
					Lumberjack.Log(Lumberjack.Severity.Warning, $"Missing translation for string '{original}' with description '{description}'.");
					return original;
				}
				else
				{
					return result;
				}
			}
			catch (Exception e)
			{
				Lumberjack.Log(Lumberjack.Severity.Error, $"Exception looking up translation for '{original}'!{Environment.NewLine}{e}");
				return original;
			}
			finally
			{
				Lock.ExitReadLock();
			}
		}
	}
}
