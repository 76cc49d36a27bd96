/*
 * Starts and stops the service's two queue consumers. Start resolves one IServiceMainEntry for
 * item mass updates and one for custom-form mass updates. Each gets its subscriber count, a
 * factory that resolves its reader interface, and its queue and fail-exchange names from
 * IAppSettings. It then registers the last-response-time updater under
 * ItemMassUpdateByQueryQueueReader. Both workers are held in fields so that Stop can reach them.
 */
using Core.Services.Shared;
using Core.Helpers.General;
using Core.Helpers.SystemServices;

namespace MassUpdateByQueryService;

public class MassUpdateByQueryMainEntry
{
    private readonly IAppSettings _appSettings;
    private readonly IDependencyInjectionFactory _dependencyInjectionFactory;
    private readonly ISystemServicesHelper _systemServicesHelper;
    private IServiceMainEntry _itemMassUpdateByQueryWorker;
    private IServiceMainEntry _itemCustomFormsMassUpdateByQueryWorker;
    public MassUpdateByQueryMainEntry(IAppSettings appSettings, IDependencyInjectionFactory dependencyInjectionFactory, ISystemServicesHelper systemServicesHelper)
    {
        _appSettings             = appSettings;
        _dependencyInjectionFactory = dependencyInjectionFactory;
        _systemServicesHelper = systemServicesHelper;
    }

    public void Start()
    {
        _itemMassUpdateByQueryWorker = _dependencyInjectionFactory.GetService<IServiceMainEntry>();
        _itemMassUpdateByQueryWorker.Start(_appSettings.NumberOfItemMassUpdateByQuerySubscribers,
            () => _dependencyInjectionFactory.GetService<IItemMassUpdateByQueryQueueReader>(), 
            _appSettings.RabbitMqItemMassUpdateByQueryQueue,
            _appSettings.RabbitMqItemMassUpdateByQueryFailExchange);
        
        _itemCustomFormsMassUpdateByQueryWorker = _dependencyInjectionFactory.GetService<IServiceMainEntry>();
        _itemCustomFormsMassUpdateByQueryWorker.Start(_appSettings.NumberOfItemMassUpdateFormsByQuerySubscribers,
            () => _dependencyInjectionFactory.GetService<IItemMassUpdateByQueryCustomDataQueueReader>(),
            _appSettings.RabbitMqItemMassUpdateFormsByQueryQueue,
            _appSettings.RabbitMqItemMassUpdateFormsByQueryFailExchange);

        _systemServicesHelper.SetupLastResponseTimeUpdater(Core.Db.Models.SystemServiceName.ItemMassUpdateByQueryQueueReader);
    }

    public void Stop()
    {
        // The null-conditional calls let Stop run even if Start never ran or failed before
        // assigning a worker.
        _itemMassUpdateByQueryWorker?.Stop();
        _itemCustomFormsMassUpdateByQueryWorker?.Stop();
    }
}
