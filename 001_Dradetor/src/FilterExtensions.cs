/*
 * Turns column metadata and filter settings into query inputs: GatherValues reads distinct column
 * values from the database to offer as suggestions, and the date helpers turn a filter's preset
 * choices or typed expression into half-open integer ranges in timestamp or due-date units.
 * GetDateRanges on a Filter prefers preset choices, mapping each through GetDateRange(EChoice) and
 * merging the results, and parses the expression only when no choices are set. The remaining
 * members are small predicates and a value formatter keyed on column semantics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Dradetor.Filter;
using static Dradetor.Filter.Expression.EKind;
using Dradetor;
using System.Windows;
using System.Windows.Controls;

namespace Dradetor
{
    public static class FilterExtensions
    {
        //-----------------------------------------------------
        //
        public static List<object> GatherValues(this AuColumn field, string term = "", int limit = 0)
        {
            // A limit of zero or less drops the TOP clause, so every distinct value is returned.
            var stop = limit <= 0 ? "" : $"TOP {limit}";
            // The inner query reads 100 times as many rows as the outer limit, so that enough
            // distinct values can remain after grouping; with limit 5 the inner query takes TOP
            // 500.
            var stopx = limit <= 0 ? "" : $"TOP {(100 * limit)}";
            var extra = "";
            var parms = new List<object>();

            // A blank or whitespace-only term adds no condition; otherwise the trimmed term
            // becomes a prefix match, so "ab " becomes the parameter "ab%".
            if (!term.IsBlank( ) && !(term = term.Trim( )).IsBlank( ))
            {
                extra = $" AND {field.FullName} LIKE {{0}}";
                parms.Add( term + "%" );
            }

            // Without an ID column, values come back distinct but in no set order.
            var sql = $"SELECT DISTINCT {stop} {field.FullName} FROM {field.Table.Name} WHERE {field.FullName} IS NOT NULL {extra}";
            if (field.Table.IDColumn != null)
            {
                // With an ID column, each value is grouped with its highest ID and sorted on it
                // descending, so values from the newest rows come first.
                sql = $"SELECT {stop} {field.Name}, MAX(ID) AS ID FROM (SELECT {stopx} {field.Name}, ID FROM {field.Table.Name} WHERE {field.Name} IS NOT NULL {extra}) T GROUP BY {field.Name} ORDER BY ID DESC";
            }

            return DB.QueryCol<object>(sql, parms.ToArray( ));
        }

        //-----------------------------------------------------
        //
        public static (int, int) GetDateRange(this (int, int) pair, ESemantics sem)
        {
            // Round-trips a stored end value through DateTime to express it in the unit the
            // semantics asks for; values under any other semantics pass through unchanged.
            int ConvertEnd(int due)
            {
                var dt = due.DueToDT( );
                // An end that does not convert to a date becomes int.MinValue, which the
                // single-day widening below skips.
                if (dt == DateTime.MinValue) return int.MinValue;
                if (sem == ESemantics.DueDate) return dt.DTToDue( );
                if (sem == ESemantics.TStamp) return dt.DTToTS( );
                return due;
            };

            var min = ConvertEnd(pair.Item1);
            var max = pair.Item1 == pair.Item2 ? min : ConvertEnd(pair.Item2);
            // A single-day timestamp pick such as (d, d) is widened to a full day, ending at the
            // same moment one day later.
            if (min == max && sem == ESemantics.TStamp && min != int.MinValue) {
                max = min.TSToDT().AddDays(1).DTToTS();
            }

            return (min, max);
        }

        //-----------------------------------------------------
        //
        public static IEnumerable<(int, int)> GetDateRanges(this Filter filter)
        {
            // Preset choices take priority; the typed expression is read only when none are
            // selected.
            var tokens = filter.Choices.ToList();
            IEnumerable<(int, int)> ranges = null;
            if (!tokens.IsBlank())
            {
                ranges = tokens.Select(x => x.Tag).GetDateRanges();
            }
            else
            {
                int? min = default;
                int? max = default;

                var exp = Filter.Expression.GetFor(filter);
                // An expression that did not parse yields null rather than an empty sequence.
                if (!exp.OK) return ranges;

                if (exp.Kind == RangeMatch)
                {
                    min = (int)exp.Range.Min;
                    max = (int)exp.Range.Max;
                    // When Range.Length is zero or less the upper bound is raised by one, keeping
                    // the range half-open like the others built here.
                    if (exp.Range.Length<=0) max = max + 1;
                }
                else if (exp.Kind == Numeric)
                {
                    max = (int)exp.Value;
                    min = max;

                    if (exp.Op.Length > 0)
                    {
                        // ">5" becomes [6, 99999999) and ">=5" becomes [5, 99999999).
                        if (exp.Op[0] == '>')
                        {
                            min = min + 1;
                            max = 99999999;
                            if (exp.Op.EndsWith('=')) min = min - 1;
                        }
                        else if (exp.Op[0] == '<')
                        {
                            // "< 5" becomes [-99999999, 5) and "<= 5" becomes [-99999999, 6).
                            min = -99999999;
                            if (exp.Op.EndsWith('=')) max = max + 1;
                        }
                        else if (exp.Op[0] == '=')
                        {
                            // "=5" becomes [5, 6); a number with no operator keeps (5, 5).
                            max = max + 1;
                        }
                    }
                }

                // Expressions of any other kind leave min and max null, so the result is null.
                if (min.HasValue && max.HasValue)
                {
                    ranges = new List<(int, int)>() { (min.Value, max.Value) };
                }
            }
            
            return ranges;
        }

        //-----------------------------------------------------
        //
        public static IEnumerable<(int, int)> GetDateRanges(this IEnumerable<EChoice> choices)
        {
            // Starts from an empty (0, 0) range, which the first choice replaces without it being
            // yielded.
            int begin = 0, end = 0;
            foreach (var choice in choices)
            {
                var (s, e) = GetDateRange(choice);
                // A range that touches or shares an end with the current one extends it: Today
                // (t0, now) followed by Yesterday (t-1, t0) merges into (t-1, now) because begin
                // equals Yesterday's end.
                if (begin == e)
                {
                    begin = s;
                }
                else if (end == s)
                {
                    end = e;
                }
                else if (begin == s)
                {
                    end = Math.Max(e, end);
                }
                else if (end == e)
                {
                    begin = Math.Min(s, begin);
                }
                else if (s <= begin || e >= end)
                {
                    // A range reaching past the current one on either side closes the current
                    // range and starts a new one; a range lying strictly inside it falls through
                    // every branch and is absorbed.
                    if (begin != end) yield return (begin, end);
                    begin = s; end = e;
                }
            }

            if (begin != end) yield return (begin, end);
        }

        //-----------------------------------------------------
        //
        public static (int, int) GetDateRange(EChoice choice)
        {
            // Past-period choices use timestamp units, from the start of an earlier day up to this
            // moment; Due choices use due-date units in whole days counted from today.
            var dn = DateTime.Now.DTToTS();
            var now = DateTime.Today.DTToTS();
            var today = DateTime.Today.DTToDue();
            // A choice not listed below returns (0, now) in timestamp units.
            int min = 0, max = dn;
            switch (choice)
            {
                case EChoice.Today: min = now; max = dn; break;
                case EChoice.Yesterday: min = DateTime.Today.AddDays(-1).DTToTS(); max = now; break;
                case EChoice.LastThreeDays: min = DateTime.Today.AddDays(-2).DTToTS(); break;
                case EChoice.LastWeek: min = DateTime.Today.AddDays(-7).DTToTS(); break;
                case EChoice.LastTwoWeeks: min = DateTime.Today.AddDays(-15).DTToTS(); break;
                case EChoice.LastMonth: min = DateTime.Today.AddDays(-30).DTToTS(); break;
                case EChoice.LastThreeMonths: min = DateTime.Today.AddDays(-90).DTToTS(); break;
                case EChoice.LastSixMonths: min = DateTime.Today.AddDays(-180).DTToTS(); break;
                case EChoice.LastYear: min = DateTime.Today.AddDays(-365).DTToTS(); break;

                case EChoice.DueToday: min = today; max = DateTime.Today.AddDays(1).DTToDue(); break;
                case EChoice.DueTomorrow: min = DateTime.Today.AddDays(1).DTToDue(); max = DateTime.Today.AddDays(2).DTToDue(); break;
                case EChoice.DueThreeDays: min = today; max = DateTime.Today.AddDays(3).DTToDue(); break;
                case EChoice.DueOneWeek: min = today; max = DateTime.Today.AddDays(7).DTToDue(); break;
                case EChoice.DueSecondWeek: min = DateTime.Today.AddDays(7).DTToDue(); max = DateTime.Today.AddDays(14).DTToDue(); break;
                case EChoice.DueOneMonth: min = today; max = DateTime.Today.AddDays(30).DTToDue(); break;
                case EChoice.DueIn90Days: min = today; max = DateTime.Today.AddDays(90).DTToDue(); break;
                // DueAfter90Days runs from 90 days ahead to 99999 days ahead, which is in effect
                // open-ended.
                case EChoice.DueAfter90Days: min = DateTime.Today.AddDays(90).DTToDue(); max = DateTime.Today.AddDays(99999).DTToDue(); break;

                case EChoice.DueYesterday: max = today; min = DateTime.Today.AddDays(-1).DTToDue(); break;
                // Late jobs span everything from 0 up to, but not including, today.
                case EChoice.DueLateJobs: max = today; min = 0; break;
            }

            return (min, max);
        }

        //-----------------------------------------------------
        //
        public static bool IsOn(this Filter filter) => filter != null && filter.IsOn;

        //-----------------------------------------------------
        //
        public static bool IsUserEdited(this Choice choice) => choice.Tag == EChoice.UserEdited;
        /// <summary>
        /// True for any preset tag, that is a choice that is neither blank nor typed by the user.
        /// </summary>
        public static bool IsToolingState(this Choice choice) => (choice.Tag != EChoice.Blank && choice.Tag != EChoice.UserEdited);

        //-----------------------------------------------------
        //
        public static bool IsDateTime(this AuColumn field) => field.Semantics.IsDateTime();
        public static bool IsDateTime(this ESemantics sem) => sem == ESemantics.DueDate || sem == ESemantics.DStamp || sem == ESemantics.TStamp;

        //-----------------------------------------------------
        //
        public static bool IsThickness(this AuColumn field) => field.Semantics == ESemantics.Length && field.Name == "Thickness";

        //-----------------------------------------------------
        //
        public static string XLVal(this EChoice choice, double val) 
        {
            // Length and weight values are formatted with their units; every other semantic goes
            // to the generic formatter.
            var semantic = choice.Semantic();
            switch (semantic)
            {
                case ESemantics.Length: return val.ToSWithUnit();
                case ESemantics.Weight: return val.ToWtUnitS();
                default: return val.ToS(semantic);
            }
        }

    }
}
