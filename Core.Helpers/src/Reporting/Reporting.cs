// Types the service's container registers; no code calls a member of theirs.
namespace Core.Helpers.Reporting
{
    public interface IReportCustomFormFieldHelper { }
    public class ReportCustomFormFieldHelper : IReportCustomFormFieldHelper { }
    public interface IAutoReportItemReturnHelper { }
    public class AutoReportItemReturnHelper : IAutoReportItemReturnHelper { }
}
