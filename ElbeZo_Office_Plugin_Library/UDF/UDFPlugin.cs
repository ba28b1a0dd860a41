/*
 * Converts a number to words. ToWords normalises the language and splits the absolute value into
 * whole and decimal digits. It spells the whole part with that language's builder, appends each
 * decimal digit from its ones table and prefixes the sign word. Each builder splits the number
 * into groups of thousands and spells each group below a thousand with a helper; the French and
 * German builders recurse for milliards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ElbeZo_Office_Plugin_Library.Common;

namespace ElbeZo_Office_Plugin_Library.UDF
{
    /// <summary>
    /// Writes numbers in words: French ("fr", traditional spelling), German ("de") or English
    /// (British, with "and"). Decimals are read digit by digit after the decimal word.
    /// </summary>
    public class UDFPlugin
    {
        /// <summary>
        /// Indexed by value 0 to 19; also spells single decimal digits.
        /// </summary>
        private static readonly string[] EnOnes = { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine",
            "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen" };
        private static readonly string[] EnTens = { "", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety" };
        /// <summary>
        /// One entry per power of a thousand, indexed by group position; the leading space joins it
        /// to the group's words.
        /// </summary>
        private static readonly string[] EnScales =
            { "", " thousand", " million", " billion", " trillion", " quadrillion", " quintillion" };
        /// <summary>
        /// Only 0 to 16: French forms 17 to 19 as dix-sept, dix-huit, dix-neuf.
        /// </summary>
        private static readonly string[] FrUnits = { "zéro", "un", "deux", "trois", "quatre", "cinq", "six", "sept", "huit",
            "neuf", "dix", "onze", "douze", "treize", "quatorze", "quinze", "seize" };
        /// <summary>
        /// Only up to sixty: 70 to 99 are built from soixante and quatre-vingt in French99.
        /// </summary>
        private static readonly string[] FrTens = { "", "", "vingt", "trente", "quarante", "cinquante", "soixante" };
        private static readonly string[] DeOnes = { "null", "eins", "zwei", "drei", "vier", "fünf", "sechs", "sieben", "acht",
            "neun", "zehn", "elf", "zwölf", "dreizehn", "vierzehn", "fünfzehn", "sechzehn", "siebzehn", "achtzehn", "neunzehn" };
        private static readonly string[] DeTens =
            { "", "", "zwanzig", "dreißig", "vierzig", "fünfzig", "sechzig", "siebzig", "achtzig", "neunzig" };

        /// <summary>The language of the words: "fr", "de", otherwise English.</summary>
        public string WitinLanguage { get; set; } = "en";

        /// <summary>The number in words, or "" when the text is not a number.</summary>
        public string ConvertNumberWithinLanguage(string value)
        {
            return Essential.TryParseNumber(value, null, out double number) ? ToWords(number, WitinLanguage) : "";
        }

        internal static string ToWords(double number, string language)
        {
            string lang = (language ?? "").ToLowerInvariant();
            // Only the prefix counts, so "fr-CH" is French and a null or unknown language is
            // English.
            lang = lang.StartsWith("fr") ? "fr" : lang.StartsWith("de") ? "de" : "en";
            // The decimal's invariant text has no exponent, so it splits on the dot into whole and
            // decimal digits; -12.05 gives "12" and "05".
            string[] parts = ((decimal)Math.Abs(number)).ToString(CultureInfo.InvariantCulture).Split('.');
            long whole = long.Parse(parts[0], CultureInfo.InvariantCulture);
            string words = lang == "fr" ? French(whole) : lang == "de" ? German(whole) : English(whole);
            if (parts.Length > 1)
            {
                string[] digits = lang == "fr" ? FrUnits : lang == "de" ? DeOnes : EnOnes;
                // Each decimal digit is read alone: -12.05 in English gives "minus twelve point
                // zero five", in German "minus zwölf Komma null fünf".
                words += (lang == "fr" ? " virgule " : lang == "de" ? " Komma " : " point ")
                    + string.Join(" ", parts[1].Select(c => digits[c - '0']));
            }
            return (number < 0 ? (lang == "fr" ? "moins " : "minus ") : "") + words;
        }

        private static string English(long n)
        {
            if (n == 0)
            {
                return EnOnes[0];
            }
            var groups = new List<string>();
            // Walks from the lowest group of three digits up, inserting each nonzero group in
            // front; zero groups add nothing, so 1000005 is "one million and five".
            for (int scale = 0; n > 0; scale++, n /= 1000)
            {
                int group = (int)(n % 1000);
                if (group > 0)
                {
                    // The "and" goes only before a last group below a hundred when higher groups
                    // exist: 1005 is "one thousand and five", 1105 "one thousand one hundred and
                    // five".
                    groups.Insert(0, (scale == 0 && group < 100 && n >= 1000 ? "and " : "") + English999(group) + EnScales[scale]);
                }
            }
            return string.Join(" ", groups);
        }

        private static string English999(int n)
        {
            string hundreds = n >= 100 ? EnOnes[n / 100] + " hundred" : "";
            int rest = n % 100;
            if (rest == 0)
            {
                return hundreds;
            }
            // Below twenty from the ones table, else tens with a hyphenated unit: 342 is "three
            // hundred and forty-two".
            string tens = rest < 20 ? EnOnes[rest] : EnTens[rest / 10] + (rest % 10 > 0 ? "-" + EnOnes[rest % 10] : "");
            return hundreds.Length > 0 ? hundreds + " and " + tens : tens;
        }

        private static string French(long n)
        {
            if (n == 0)
            {
                return FrUnits[0];
            }
            long milliards = n / 1000000000;
            int millions = (int)(n / 1000000 % 1000), thousands = (int)(n / 1000 % 1000), rest = (int)(n % 1000);
            var parts = new List<string>();
            if (milliards > 0)
            {
                // Milliards recurse, so more than 999 milliards still reads, e.g. "mille
                // milliards".
                parts.Add(French(milliards) + " milliard" + (milliards > 1 ? "s" : ""));
            }
            if (millions > 0)
            {
                parts.Add(French999(millions) + " million" + (millions > 1 ? "s" : ""));
            }
            if (thousands > 0)
            {
                // "cents" and "quatre-vingts" lose their s before mille (an adjective), not before million.
                string t = French999(thousands);
                // One thousand is plain "mille"; 80000 is "quatre-vingt mille" and 200000 "deux
                // cent mille", while millions keep the s: "deux cents millions".
                parts.Add(thousands == 1 ? "mille"
                    : (t.EndsWith("cents") || t.EndsWith("vingts") ? t.Substring(0, t.Length - 1) : t) + " mille");
            }
            if (rest > 0)
            {
                parts.Add(French999(rest));
            }
            return string.Join(" ", parts);
        }

        private static string French999(int n)
        {
            int h = n / 100, rest = n % 100;
            // Cent takes an s only when multiplied and nothing follows: 200 is "deux cents", 250
            // "deux cent cinquante", 100 "cent".
            string hundreds = h == 0 ? "" : h == 1 ? "cent" : FrUnits[h] + " cent" + (rest == 0 ? "s" : "");
            if (rest == 0)
            {
                return hundreds;
            }
            return (hundreds.Length > 0 ? hundreds + " " : "") + French99(rest);
        }

        private static string French99(int n)
        {
            if (n < 17)
            {
                return FrUnits[n];
            }
            if (n < 20)
            {
                return "dix-" + FrUnits[n - 10];
            }
            int t = n / 10, u = n % 10;
            if (t == 7 || t == 9)
            {
                // The seventies and nineties add ten to nineteen to soixante or quatre-vingt: 71
                // is "soixante et onze", 77 "soixante-dix-sept", 91 "quatre-vingt-onze".
                int rest = n - (t == 7 ? 60 : 80);
                return (t == 7 ? "soixante" : "quatre-vingt") + (rest == 11 && t == 7 ? " et " : "-") + French99(rest);
            }
            if (t == 8)
            {
                return u == 0 ? "quatre-vingts" : "quatre-vingt-" + FrUnits[u];
            }
            // Other tens join a unit of one with "et": 21 is "vingt et un", 22 "vingt-deux", 60
            // "soixante".
            return u == 0 ? FrTens[t] : FrTens[t] + (u == 1 ? " et un" : "-" + FrUnits[u]);
        }

        private static string German(long n)
        {
            if (n == 0)
            {
                return DeOnes[0];
            }
            long milliarden = n / 1000000000;
            int millionen = (int)(n / 1000000 % 1000), thousands = (int)(n / 1000 % 1000), rest = (int)(n % 1000);
            var parts = new List<string>();
            if (milliarden > 0)
            {
                // Milliarden recurse like the French builder; one is "eine", as Milliarde is
                // feminine.
                parts.Add(milliarden == 1 ? "eine Milliarde" : German(milliarden) + " Milliarden");
            }
            if (millionen > 0)
            {
                parts.Add(millionen == 1 ? "eine Million" : German999(millionen, true) + " Millionen");
            }
            if (thousands > 0 || rest > 0)
            {
                // Thousands and the rest form one word: 2345 is
                // "zweitausenddreihundertfünfundvierzig", 1001 "eintausendeins".
                parts.Add((thousands > 0 ? German999(thousands, false) + "tausend" : "") + (rest > 0 ? German999(rest, true) : ""));
            }
            return string.Join(" ", parts);
        }

        /// <summary>Below a thousand, one word; a final 1 is "eins", before tausend "ein".</summary>
        private static string German999(int n, bool final)
        {
            int h = n / 100, rest = n % 100, u = rest % 10;
            string words = h > 0 ? (h == 1 ? "ein" : DeOnes[h]) + "hundert" : "";
            if (rest == 1)
            {
                return words + (final ? "eins" : "ein");
            }
            if (rest > 0 && rest < 20)
            {
                return words + DeOnes[rest];
            }
            if (rest >= 20)
            {
                // The unit comes before the tens, joined by "und": 45 is "fünfundvierzig", 21
                // "einundzwanzig".
                return words + (u == 0 ? "" : (u == 1 ? "ein" : DeOnes[u]) + "und") + DeTens[rest / 10];
            }
            return words;
        }
    }
}
