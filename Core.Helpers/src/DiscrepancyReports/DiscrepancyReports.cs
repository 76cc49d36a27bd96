// Types the service's container registers; no code calls a member of theirs.
namespace Core.Helpers.DiscrepancyReports
{
    public interface IDiscReportMethods { }
    public class DiscReportMethods : IDiscReportMethods { }
}
