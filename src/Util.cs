/*
 * Small helpers for reading and writing Firestore fields with defaults, plus a console yes/no
 * prompt.
 */
using Google.Cloud.Firestore;
using System;
using System.Collections.Generic;

namespace alneVan
{
    class Util
    {
        internal static string FSGetString(DocumentSnapshot doc, string field, string defval = "")
        {
            // An absent field returns defval instead of raising an error.
            return doc.ContainsField(field) ? doc.GetValue<string>(field) : defval;
        }

        internal static bool FSGetBoolean(DocumentSnapshot doc, string field, bool defval = false)
        {
            return doc.ContainsField(field) ? doc.GetValue<bool>(field) : defval;
        }

        internal static void FSSetStringValue(Dictionary<string, object> obj, string field, string value, bool incEmpty)
        {
            // Null or empty values are skipped unless incEmpty is set, so any existing key keeps
            // its value.
            if (string.IsNullOrEmpty(value) && !incEmpty) return;
            obj[field] = value;
        }

        public static bool Confirm(string title)
        {
            ConsoleKey response;
            do
            {
                Console.Write($"{title} [y/n] ");
                response = Console.ReadKey(false).Key;

                // ReadKey echoes the key. A newline follows every key except Enter, and the prompt
                // repeats until Y or N is pressed.
                if (response != ConsoleKey.Enter)
                {
                    Console.WriteLine();
                }
            } while (response != ConsoleKey.Y && response != ConsoleKey.N);

            return response == ConsoleKey.Y;
        }
    }
}
