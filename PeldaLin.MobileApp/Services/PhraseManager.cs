/*
 * Reads numbered phrase strings from the Phrases resources for a given culture and submission
 * type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PeldaLin.Common;
using PeldaLin.Common.Resources;
using Xamarin.Essentials;

namespace PeldaLin.MobileApp.Services
{
    public class PhraseManager
    {
        const int PHRASE_COUNT = 1;
        static Random _rand = new Random();

        public static bool HasMultiplePhrasesAvailable(CultureInfo culture, SubmissionTypeEnum submissionType)
        {
          // More than one phrase exists exactly when the second one does, because numbering stops
          // at the first gap.
          var lookupTxt = Phrases.ResourceManager.GetString($"Phrase_{submissionType}_2", culture);
          return !string.IsNullOrWhiteSpace(lookupTxt);
        }

        public static string GetPhrase(CultureInfo culture, SubmissionTypeEnum submissionType, int index)
        {
            var phraseList = new List<string>();
            // Collects Phrase_{type}_1 through _9 and stops at the first missing one. The index
            // wraps: with three phrases, index 7 gives 7 % 3 = 1, which is the second phrase. With
            // no phrases, the modulo divides by zero.
            for (int i = 1; i < 10; i++)
            {
                var lookupTxt = Phrases.ResourceManager.GetString($"Phrase_{submissionType}_{i}", culture);
                if (string.IsNullOrWhiteSpace(lookupTxt)) break;
                phraseList.Add(lookupTxt);
            }
            return phraseList[index % phraseList.Count];
        }
    }
}
