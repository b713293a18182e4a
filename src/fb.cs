/*
 * Looks up UI text by source string and description under one of two project names, then fills
 * {key} tokens in the result. It also maps any requested locale onto one that has translations,
 * falling back to en-US.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dawn
{
	public static class fb
	{
		public static class Projects
		{
			public const string Dawn = "dawn";
			public const string Legal = "dawn-legal";
			public static readonly string[] All = { Dawn, Legal };
		}

		public static string t(string text, string description, Dictionary<string, string> tokens = null) =>
			Translate(text, description, tokens, Projects.Dawn);

		public static string t_legal(string text, string description, Dictionary<string, string> tokens = null) =>
			Translate(text, description, tokens, Projects.Legal);

		/// <summary>
		/// Each token replaces every occurrence of its braced key, in dictionary order. For
		/// example, "Installing {app}" with app = "core" becomes "Installing core".
		/// </summary>
		private static string Translate(string text, string description, Dictionary<string, string> tokens, string project)
		{
			var result = Localisation.LookupTranslation(text, description, project);
			if (tokens != null)
			{
				foreach (var token in tokens)
				{
					result = result.Replace("{" + token.Key + "}", token.Value);
				}
			}
			return result;
		}
	}

	public static class L10n
	{
		/// <summary>
		/// The description goes to the lookup with the text, so identical words used in different
		/// places can be translated differently.
		/// </summary>
		public static string Cancel => fb.t("Cancel", "Button label to cancel the current action.");
		public static string Exit => fb.t("Exit", "Button label to close the installer.");
		public static string Next => fb.t("Next", "Button label to advance to the next screen.");
		public static string Quit => fb.t("Quit", "Button label to quit the installer.");
	}

	public static class Locales
	{
		// BCP-47 tag -> (fbt locale, display name); only locales with translation files are listed.
		public static readonly Dictionary<string, Tuple<string, string>> All = new Dictionary<string, Tuple<string, string>>
		{
			{ "en-US", Tuple.Create("en_US", "English (US)") },
			{ "fr-FR", Tuple.Create("fr_FR", "Français (France)") },
		};

		public static IEnumerable<string> Supported => All.Keys;

		/// <summary>
		/// Tries an exact tag match ignoring case, then the first supported tag with the same
		/// language, then en-US. For example, "fr-CA" has language "fr" and matches "fr-FR", while
		/// "de-DE" or null end at "en-US".
		/// </summary>
		public static string GetSupportedLocaleForLocaleString(string locale)
		{
			var language = (locale ?? "").Split('-')[0];
			return Supported.FirstOrDefault(l => l.Equals(locale, StringComparison.OrdinalIgnoreCase))
				?? Supported.FirstOrDefault(l => l.StartsWith(language + "-", StringComparison.OrdinalIgnoreCase))
				?? "en-US";
		}
	}

	public static class FeatureFlags
	{
		public static bool LocalisationEnabled => true;
	}
}
