/*
 * Sorts category names into disciplines by keyword patterns and answers whether a category belongs
 * to a named preset. Classify turns underscores and hyphens into spaces. It then adds a discipline
 * flag for each pattern that matches case-insensitively, so one category can carry several.
 * Describe turns the flags into display text, and Includes tests them against a preset picked by
 * its exact entry in Names.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Elteza.ServiceAnalysis
{
    public static class CategoryPresets
    {
        /// <summary>
        /// Includes matches presets to these entries by position, so order matters. Index 0 accepts
        /// everything, 1–5 map to disciplines, and "Custom" or any unlisted text gives false.
        /// </summary>
        public static readonly string[] Names = { "All categories", "MEP", "Architectural", "Structural", "Civil / Site", "Other / unclassified", "Custom" };
        static bool Match(string value, string pattern) { return Regex.IsMatch(value, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant); }
        public static CategoryDiscipline Classify(string category)
        {
            // "Structural_Framing" or "Structural--Framing" become "Structural Framing", so the \b
            // word boundaries see separate words.
            var value = Regex.Replace(category ?? "", "[_\\-]+", " ").Trim();
            // Starting value: a name matching no pattern stays Other, which Describe shows as
            // "Other / unclassified".
            var result = CategoryDiscipline.Other;
            if (Match(value, "\\b(pip(e|es|ing)|duct\\w*|conduit\\w*|cabl\\w*|electrical|lighting|mechanical|plumbing|sprinkler\\w*|air terminals?|communication\\w*|data devices?|security|fire alarm|nurse call|telephone\\w*|medical|sensor\\w*|hvac|sanitary|power|wiring|wire\\w*|fire protection)\\b")) result |= CategoryDiscipline.Mep;
            // Anchored at both ends, so only whole names such as "Walls", "Floors" or "Wall
            // Sweeps" count as both Architectural and Structural. "Structural Columns" misses here
            // and is Structural only through the next pattern.
            var generic = Match(value, "^(walls?|floors?|columns?|stairs?|ramps?|masonry|landings?|runs?)(\\s+(sweeps?|reveals?|insulation|slabs?))?$");
            if (generic) { result |= CategoryDiscipline.Architectural; result |= CategoryDiscipline.Structural; }
            // "Plates" is Structural only as the whole name, unlike the other words, which match
            // anywhere in it.
            if (Match(value, "\\b(structural|foundations?|rebar|reinforcement|framing|trusses?|braces?|beams?|joists?|girders?|steel|concrete|piles?|tendons?|load bearing)\\b") || Match(value, "^plates?$")) result |= CategoryDiscipline.Structural;
            if (Match(value, "\\b(doors?|windows?|ceilings?|roofs?|curtain|railings?|handrails?|balusters?|furniture|furnishings?|casework|rooms?|areas?|finishes|facades?|cladding|glazing|partition\\w*|soffits?|cornices?|terminations?)\\b")) result |= CategoryDiscipline.Architectural;
            // Example: "Duct Fittings" gets only MEP, and "Parking" only Civil / Site.
            if (Match(value, "\\b(topograph\\w*|toposolid\\w*|site|roads?|kerbs?|curbs?|pavements?|paving|hardscape\\w*|landscap\\w*|planting|parking|bridges?|tunnels?|earthworks?|excavation\\w*|survey\\w*|alignments?|corridors?)\\b")) result |= CategoryDiscipline.CivilSite;
            return result;
        }
        public static string Describe(CategoryDiscipline value)
        {
            var names = new List<string>();
            // Order is fixed here, so "Walls" always reads "Architectural, Structural".
            if ((value & CategoryDiscipline.Architectural) != 0) names.Add("Architectural");
            if ((value & CategoryDiscipline.Structural) != 0) names.Add("Structural");
            if ((value & CategoryDiscipline.Mep) != 0) names.Add("MEP");
            if ((value & CategoryDiscipline.CivilSite) != 0) names.Add("Civil / Site");
            return names.Count == 0 ? "Other / unclassified" : string.Join(", ", names);
        }
        public static bool Includes(string preset, string category)
        {
            var flags = Classify(category);
            if (preset == Names[0]) return true;
            if (preset == Names[1]) return (flags & CategoryDiscipline.Mep) != 0;
            if (preset == Names[2]) return (flags & CategoryDiscipline.Architectural) != 0;
            if (preset == Names[3]) return (flags & CategoryDiscipline.Structural) != 0;
            if (preset == Names[4]) return (flags & CategoryDiscipline.CivilSite) != 0;
            // Needs exact equality, so a category with any discipline flag is left out of "Other /
            // unclassified".
            if (preset == Names[5]) return flags == CategoryDiscipline.Other;
            return false;
        }
    }
}
