/*
 * Builds a report as bytes for an object, in the EReportKind variant requested (Default when
 * omitted). CanMakeReport says whether an object is accepted.
 */
namespace Dradetor
{
    public enum EReportKind { Default, Label, Build, Nest, CreateNC }

    public interface IReportMaker
    {
        string Name { get; }
        string ReportType { get; }
        bool CanMakeReport(object obj);
        byte[] MakeReport(object obj, EReportKind kind = EReportKind.Default);
    }
}
