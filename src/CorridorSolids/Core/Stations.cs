/*
 * Converts between numeric stations and text marks of the form ПК12+34,56, where the number before
 * the plus counts hundreds, and turns work-type codes into layer names. ParseList splits free text
 * into tokens, sends each one to Parse and collects the tokens it rejects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CorridorSolids.Core
{
    /// <summary>Работа со стационажными отметками вида ПК12+34,56.</summary>
    public static class Stations
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string Format(double station)
        {
            double v = Math.Round(station, 2);
            string sign = v < 0 ? "-" : "";
            double a = Math.Abs(v);
            // The 1e-9 keeps values such as 1.9999999 from flooring a whole hundred too low; when
            // it overshoots instead, rest comes out slightly negative and is clamped to zero.
            // Example: 1234.567 rounds to 1234.57 and prints as ПК 12+34.57.
            int pk = (int)Math.Floor(a / 100 + 1e-9);
            double rest = a - pk * 100;
            if (rest < 0) rest = 0;
            return $"ПК {sign}{pk}+{rest.ToString("00.00", Inv)}";
        }

        public static double? Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Spaces are removed and a comma becomes the decimal point, so Format's own output, ПК
            // 12+34.57, parses back.
            string s = text.Trim().Replace(" ", "").Replace(',', '.');
            if (s.StartsWith("ПК", StringComparison.OrdinalIgnoreCase) ||
                s.StartsWith("PK", StringComparison.OrdinalIgnoreCase))
                s = s.Substring(2);
            s = s.TrimEnd('м', 'm');

            int plus = s.IndexOf('+');
            if (plus >= 0)
            {
                if (!int.TryParse(s.Substring(0, plus), NumberStyles.AllowLeadingSign, Inv, out int pk))
                    return null;
                if (!double.TryParse(s.Substring(plus + 1), NumberStyles.Float, Inv, out double rest) ||
                    rest < 0 || rest >= 100)
                    return null;
                // The minus is also checked in the text, because -0+50 parses pk as 0; both -0+50
                // and -1+50 subtract rest, giving -50 and -150.
                return pk < 0 || s.StartsWith("-") ? pk * 100 - rest : pk * 100 + rest;
            }
            if (!double.TryParse(s, NumberStyles.Float, Inv, out double raw)) return null;
            return raw;
        }

        public static List<double> ParseList(string text, out List<string> bad)
        {
            var ok = new List<double>();
            bad = new List<string>();
            if (string.IsNullOrWhiteSpace(text)) return ok;
            // Joins ПК to its number first, because the space is also a separator; the comma is
            // not a separator, since it serves as the decimal mark.
            var parts = Regex.Replace(text, @"(?i)(ПК|PK)\s+", "ПК")
                             .Split(new[] { ';', ' ', '\t', '\r', '\n' },
                                    StringSplitOptions.RemoveEmptyEntries);
            foreach (var p in parts)
            {
                double? v = Parse(p);
                if (v.HasValue) ok.Add(v.Value); else bad.Add(p);
            }
            return ok;
        }

        public static string Range(double a, double b) => Format(a) + " – " + Format(b);
    }

    /// <summary>Имена слоёв по кодам видов работ.</summary>
    public static class Layers
    {
        static readonly char[] Bad = { '<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '`' };

        public static string ForCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return "Без_кода";
            var sb = new System.Text.StringBuilder(code.Trim());
            for (int i = 0; i < sb.Length; i++)
                if (Array.IndexOf(Bad, sb[i]) >= 0 || char.IsControl(sb[i])) sb[i] = '_';
            string s = sb.ToString();
            return s.Length > 255 ? s.Substring(0, 255) : s;
        }
    }
}
