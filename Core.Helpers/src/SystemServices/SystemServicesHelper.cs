using Core.Db;
using Core.Db.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Core.Helpers.SystemServices
{
    public interface ISystemServicesHelper
    {
        void SetupLastResponseTimeUpdater(string serviceKey);
    }

    /// <summary>
    /// Shows that a service is alive: its SystemServices row holds the last time it answered.
    /// </summary>
    public class SystemServicesHelper : ISystemServicesHelper
    {
        private readonly Func<TrackerContext> _dbFactory;
        private readonly ILogger<SystemServicesHelper> _logger;

        public SystemServicesHelper(Func<TrackerContext> dbFactory, ILogger<SystemServicesHelper> logger)
        {
            _dbFactory = dbFactory;
            _logger = logger;
        }

        /// <summary>
        /// Writes UTC now into the row named serviceKey at once and then every minute, for the life
        /// of the process. The row is added when missing.
        /// </summary>
        public void SetupLastResponseTimeUpdater(string serviceKey)
        {
            Task.Run(async () =>
            {
                while (true)
                {
                    await SetLastResponseTime(serviceKey);
                    await Task.Delay(TimeSpan.FromMinutes(1));
                }
            });
        }

        private async Task SetLastResponseTime(string serviceKey)
        {
            try
            {
                using var db = _dbFactory();
                var systemService = await db.SystemServices.FirstOrDefaultAsync(s => s.Name == serviceKey);
                if (systemService == null)
                {
                    systemService = new SystemService { Name = serviceKey };
                    db.SystemServices.Add(systemService);
                }
                systemService.LastResponseTime = DateTime.UtcNow;
                await db.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error setting the last response time of {serviceKey}");
            }
        }
    }
}
