/*
 * Builds a localized sentence describing reference-search coverage, picking translation keys by
 * whether callers are described and by the coverage Method string; DescribeUnidentifiedSpellings
 * supplies the spelling clause for incomplete module and local messages.
 */
using App.Core;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace Bookmarks
{
	internal static class CoverageMessageFormatter
	{
		public static string DescribeCoverage(ReferenceCoverageDto coverage, bool forCallers, LanguageCatalog? language = null)
		{
			// Without a catalog argument the current one is used for every Translate call below.
			language ??= LanguageCatalog.Current;
			if (forCallers)
			{
				if (!(coverage.Method == "rendered-call-sites"))
				{
					// The first count is indirect plus import call sites, e.g. 3 and 2 give 5; the
					// unidentified clause is an empty string unless Unidentified is positive.
					return language.Translate("coverage.callers", coverage.IndirectCallSites + coverage.ImportCallSites, coverage.IndirectCallSites, coverage.ImportCallSites, coverage.ScannedCodeBytes, coverage.CodeBytes, ((coverage.Unidentified > 0) ? language.Translate("coverage.callers.unidentified", coverage.Unidentified) : ""));
				}
				return language.Translate("coverage.callers.pcode", coverage.CallersScanned, (coverage.Unidentified > 0) ? language.Translate("coverage.callers.unidentified", coverage.Unidentified) : "");
			}
			if (coverage.Method == "declaring-object" || coverage.Method == "whole-document")
			{
				string text = ((!(coverage.Method == "declaring-object")) ? language.Translate("coverage.scope.document", coverage.CallersScanned) : language.Translate("coverage.scope.declaring", coverage.CallersScanned));
				return ((coverage.Unidentified > 0) ? language.Translate("coverage.module.incomplete", coverage.Unidentified, DescribeUnidentifiedSpellings(coverage, language)) : language.Translate("coverage.module.unknown")) + " " + language.Translate("coverage.module.tail", text);
			}
			bool? complete = coverage.Complete;
			// Null and true Complete both give the unknown message; only false reports
			// incompleteness.
			if (!(complete == false))
			{
				return language.Translate("coverage.local.unknown");
			}
			return language.Translate("coverage.local.incomplete", coverage.Unidentified, DescribeUnidentifiedSpellings(coverage, language));
		}

		private static string DescribeUnidentifiedSpellings(ReferenceCoverageDto coverage, LanguageCatalog language)
		{
			if (coverage.UnidentifiedSpellings != null && coverage.UnidentifiedSpellings.Length != 0)
			{
				// Spellings are joined with a translated separator, not a fixed comma.
				return language.Translate("coverage.written.known", string.Join(language.Translate("coverage.written.separator"), coverage.UnidentifiedSpellings));
			}
			return language.Translate("coverage.written.unknown");
		}
	}
}
