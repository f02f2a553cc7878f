/*
 * Fills its public instance fields from the shared script dist/sync_points.js. Each field name
 * becomes an upper-case constant name, and the text after "NAME = " up to the next semicolon is
 * deserialized as JSON into the field's type. Values parsed earlier are substituted by name into
 * later text, so a later constant can refer to an earlier one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ParallelReader.Lib
{
    public class Constants
    {
        private static readonly Regex wordRegex = new Regex("[A-Z][a-z]+");

        public static string SharedJsPath = Path.Combine("dist", "sync_points.js");
        public string IdentifierStyle;
        public Dictionary<string, Dictionary<string,Object>> SyncPointsProperties;

        public Constants(string baseDirectory)
        {
            var created = new Dictionary<string,Object>();
            string sharedJs = File.ReadAllText(Path.Combine(baseDirectory, SharedJsPath)).Replace("\r\n", "\n");
            // The Instance flag leaves out the static SharedJsPath.
            foreach (var field in this.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                var name = GetUpperCaseName(field.Name);
                Regex re = new Regex(name + " = (.*?);", RegexOptions.Singleline);
                string rawValue = re.Match(sharedJs).Groups[1].Value;
                foreach (var de in created)
                {
                    rawValue = rawValue.Replace(de.Key, JsonSerializer.Serialize(de.Value, de.Value.GetType()));
                }
                // If the name is not found, rawValue is empty and deserialization throws.
                Object value = JsonSerializer.Deserialize(rawValue, field.FieldType);
                field.SetValue(this, value);
                created[name] = value;
            }
        }

        /// <summary>
        /// Joins the capitalized words with underscores, so IdentifierStyle gives IDENTIFIER_STYLE;
        /// characters outside such words are dropped.
        /// </summary>
        public static string GetUpperCaseName(string name)
        {
            var words = new List<string>();
            foreach (Match match in wordRegex.Matches(name))
            {
                words.Add(match.Value.ToUpper());
            }
            return string.Join("_", words);
        }
    }
}
