/*
 * Keeps, for one recording at a time, the question text, help text and answer list as they were
 * when that recording was submitted. Populate fills a static dictionary keyed
 * "fileID-question-kind" and saves it to a fileID.questions file in app data, or reloads that file
 * when it already exists. The bare fileID key marks which recording is loaded. The fileID getters
 * lock the dictionary, populate it on a miss and fall back to empty results, while the
 * question-only overloads read the current resources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using PeldaLin.Common;
using PeldaLin.Common.Data;
using PeldaLin.Common.Resources;
using Xamarin.Essentials;

namespace PeldaLin.MobileApp.Services
{
    public class QuestionManager
    {
        /// <summary>
        /// Holds the loaded recording's entries, plus its fileID as a marker key with an empty
        /// value.
        /// </summary>
        static Dictionary<string, string> _lookup;
        static Dictionary<QuestionEnum, string> _text;
        static Dictionary<QuestionEnum, string> _helpText;
        static Dictionary<QuestionEnum, List<string>> _answers;

        static QuestionManager()
        {
            _lookup = new Dictionary<string, string>();
            _text = new Dictionary<QuestionEnum, string>();
            _helpText = new Dictionary<QuestionEnum, string>();
            _answers = new Dictionary<QuestionEnum, List<string>>();
        }

        // Take the question snapshot for submission type and save
        public static void Populate(string fileID, Array questions)
        {
            // Because the dictionary is cleared first, loading a different recording drops the
            // previous recording's entries.
            if (_lookup.ContainsKey(fileID)) return;
            _lookup.Clear();
            _lookup.Add(fileID, "");

            var filename = Path.Combine(FileSystem.AppDataDirectory, fileID + ".questions");
            if (File.Exists(filename))
            {
                // Each line is key:value, split at the first colon only, so values may themselves
                // contain colons. Values are written as JSON strings so line breaks stay on one line.
                var lines = File.ReadAllLines(filename);
                foreach (var line in lines)
                {
                    var parts = line.Split(new[] { ':' }, 2);
                    _lookup.Add(parts[0], JsonConvert.DeserializeObject<string>(parts[1]));
                }
            }
            else
            {
                var sb = new StringBuilder();
                // Each element must be a QuestionEnum value. Every value goes through
                // JsonConvert.ToString, so each line holds a quoted, escaped JSON string that
                // DeserializeObject<string> reads back.
                foreach (QuestionEnum question in questions)
                {
                    var k = $"{fileID}-{question}-text";
                    var v = GetText(question);
                    _lookup.Add(k, v);
                    sb.AppendLine(k + ":" + JsonConvert.ToString(v));
                    k = $"{fileID}-{question}-helptext";
                    v = GetHelpText(question);
                    _lookup.Add(k, v);
                    sb.AppendLine(k + ":" + JsonConvert.ToString(v));
                    k = $"{fileID}-{question}-answers";
                    // Answers are kept as a JSON list, so an answer containing a comma stays whole.
                    v = JsonConvert.SerializeObject(GetAnswers(question));
                    _lookup.Add(k, v);
                    // Answers are encoded twice. For example, the list Yes, No is stored as the
                    // JSON text ["Yes","No"] and written to the file as a quoted string of that
                    // text. The reader unwraps the string, and GetAnswers then parses the list.
                    sb.AppendLine(k + ":" + JsonConvert.ToString(v));
                }
                File.WriteAllText(filename, sb.ToString());
            }
        }

        public static void Populate(string fileID)
        {
            if (_lookup.ContainsKey(fileID)) return;
            // When no saved file exists, every question gets a snapshot from the current
            // resources.
            Populate(fileID, Enum.GetValues(typeof(QuestionEnum)));
        }

        public static string GetText(string fileID, QuestionEnum question)
        {
            lock (_lookup)
            {
                var key = $"{fileID}-{question}-text";
                if (_lookup.TryGetValue(key, out string retVal))
                {
                    return retVal;
                }
                // May replace the loaded recording. If the saved snapshot lacks this question, the
                // key still misses and an empty string is returned.
                Populate(fileID);
                if (_lookup.TryGetValue(key, out retVal))
                {
                    return retVal;
                }
                return "";
            }
        }

        public static string GetHelpText(string fileID, QuestionEnum question)
        {
            lock (_lookup)
            {
                var key = $"{fileID}-{question}-helptext";
                if (_lookup.TryGetValue(key, out string retVal))
                {
                    return retVal;
                }
                Populate(fileID);
                if (_lookup.TryGetValue(key, out retVal))
                {
                    return retVal;
                }
                return "";
            }
        }

        public static List<string> GetAnswers(string fileID, QuestionEnum question)
        {
            lock (_lookup)
            {
                var key = $"{fileID}-{question}-answers";
                if (_lookup.TryGetValue(key, out string retVal))
                {
                    // Stored as JSON list text; see Populate.
                    return JsonConvert.DeserializeObject<List<string>>(retVal);
                }
                Populate(fileID);
                if (_lookup.TryGetValue(key, out retVal))
                {
                    return JsonConvert.DeserializeObject<List<string>>(retVal);
                }
                return new List<string>();
            }
        }

        /// <summary>
        /// No culture is passed, so the resource manager uses the current UI culture.
        /// </summary>
        public static string GetText(QuestionEnum question)
        {
          return Questions.ResourceManager.GetString($"{question}_Text");
        }

        public static string GetHelpText(QuestionEnum question)
        {
          return Questions.ResourceManager.GetString($"{question}_TextHelp");
        }

        public static List<string> GetAnswers(QuestionEnum question)
        {
            var retVal = new List<string>();
            // Reads Q1 through Q10 and stops at the first empty or missing answer, so the
            // numbering must have no gaps.
            for(int i = 1; i <= 10; i++)
            {
                var answer = Questions.ResourceManager.GetString($"{question}_Q{i}");
                if (string.IsNullOrEmpty(answer)) break;
                retVal.Add(answer);
            }
            return retVal;
        }
    }
}
