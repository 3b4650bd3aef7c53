/*
 * Describes a CSV export source: its reports with one selected, its fields with default and
 * required sets, and Bag rows built for a chosen field list.
 */
using System;
using System.Collections.Generic;

namespace Dradetor
{
    public interface ICSVSource
    {
        string CSVSiteID { get; }

        ECSVReport[] Reports { get; }
        int SelectedRep { get; set; }
        IEnumerable<IField> AllFields { get; }
        String DefaultFields { get; }
        String RequiredFields { get; }

        bool IsExtended(IField field);
        IEnumerable<string> GetHeaders(IField xfield);
        IEnumerable<Bag> GetObjects(IEnumerable<IField> fields);
    }
}
