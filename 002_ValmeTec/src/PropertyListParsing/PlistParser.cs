/*
 * Pulls key/value pairs out of property-list XML text with a regex, keeping keys whose value is a
 * real or string element.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PropertyListParsing {
    internal class PlistParser {
        public static Dictionary<string, string> ParseKeyValues(string xmlData) {
            var outputDictionary = new Dictionary<string, string>();

            // Needs a tab before each tag and a bare \n between the key and value lines; other
            // indentation or CRLF line endings give no match.
            const string xmlSearchPattern = "\t<key>(.*)</key>\n\t<(?:real|string)>(.*)</(?:real|string)>";

            var matches = Regex.Matches(xmlData, xmlSearchPattern);
            foreach (Match match in matches) {
                // A key found twice makes Add throw.
                outputDictionary.Add(match.Groups[1].Value, match.Groups[2].Value);
            }

            return outputDictionary;
        }
    }
}
