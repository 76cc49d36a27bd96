/*
 * Builds the service's dependency container in one pass: an AutoMapper mapper that pulls its
 * helper objects from a static provider, a factory for SQL Server-backed TrackerContext instances,
 * a cache strategy chosen by a setting, and mostly transient registrations for query, storage,
 * formatting and queue-reading helpers. Configure runs while the host is being set up.
 * SetServiceProvider must then receive the built provider, because the mapper reaches the
 * container through the static ServiceProvider property each time it needs a service during
 * mapping. Func registrations at the end let singletons obtain fresh transient helpers on demand.
 */
using AutoMapper;
using Core.Db;
using Core.Helpers.General;
using Core.Helpers.Permissions;
using Core.Db.ElasticSearch;
using Core.Db.Mongo;
using Core.Helpers.Automapper;
using Core.Helpers.DiscrepancyReports;
using Core.Helpers.ElasticSearch;
using Core.Helpers.Enums;
using Core.Helpers.Files;
using Core.Helpers.FieldsSettings;
using Core.Helpers.Formatting;
using Core.Helpers.Helpers;
using Core.Helpers.Locations;
using Core.Helpers.Media;
using Core.Helpers.Mongo;
using Core.Helpers.Notes;
using Core.Helpers.People;
using Core.Helpers.Querying.ES;
using Core.Helpers.Querying.ES.ESQueryTypes;
using Core.Helpers.Querying.Mongo;
using Core.Helpers.Querying.NestedFilters;
using Core.Helpers.QueueAccess;
using Core.Helpers.Reporting;
using Core.Helpers.Tasks;
using Core.Helpers.SystemServices;
using Core.Helpers.Tags;
using Core.Helpers.Translations;
using Core.Helpers.Transactions;
using Core.Helpers.Users;
using Core.Db.Data;
using Core.Services.Shared;

#region MsSql

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.SqlServer;

#endregion

#region Redis

using Microsoft.Extensions.Caching.StackExchangeRedis;
using StackExchange.Redis;

#endregion

#region InMemory

using Microsoft.Extensions.Caching.Memory;

#endregion

#region DepInj

using System;
using Microsoft.Extensions.DependencyInjection;

#endregion

namespace MassUpdateByQueryService
{
    public class DepInj
    {
        /// <summary>
        /// Null until SetServiceProvider runs; any mapping that needs a container-built object
        /// before then throws a NullReferenceException inside the lambda passed to
        /// ConstructServicesUsing.
        /// </summary>
        public static IServiceProvider ServiceProvider { get; private set;}

        public static void SetServiceProvider(IServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider; 
        }

        public static void Configure(IAppSettings appSettings, IServiceCollection services)
        {
            var mapperConfiguration = new MapperConfiguration(mc =>
            {
                mc.AddProfile(new AutomapperProfileMongo());
                mc.AddProfile(new AutoMapperProfileEs());
                // The lambda reads ServiceProvider when a mapping runs, not now, which is why the
                // mapper can be built before the container exists.
                mc.ConstructServicesUsing(type => ServiceProvider.GetService(type));
            });
            
            // Throws at startup if any destination member in the two profiles is left unmapped, so
            // a bad profile stops the service instead of failing on the first message.
            mapperConfiguration.AssertConfigurationIsValid();
            var mapper = mapperConfiguration.CreateMapper();

            // The options are built once from the connection string and captured by the factory
            // registered below, so every TrackerContext shares the same configuration.
            var optionsBuilder = new DbContextOptionsBuilder<TrackerContext>();
            DbContextOptions<TrackerContext> dbOptions = optionsBuilder.UseSqlServer(appSettings.TrackerContext)
                .Options;
            
#region
            // The comparison is exact and case-sensitive: "Elastic" or a null setting falls
            // through to the in-memory default.
            switch (appSettings.CacheType)
            {
                case "elastic":
                    // Registers a StackExchange.Redis distributed cache against the configured
                    // ElasticEndpoint; InstanceName "elastic" prefixes every key, so several
                    // services can share one Redis store without clashing.
                    services.AddStackExchangeRedisCache(options =>
                    {
                        options.Configuration = appSettings.ElasticEndpoint;
                        options.InstanceName = "elastic";
                        // AbortOnConnectFail false lets startup continue and keeps retrying when
                        // the endpoint is down; sync and async calls time out after 15000 ms, and
                        // the connection uses TLS.
                        options.ConfigurationOptions = new ConfigurationOptions
                        {
                            AbortOnConnectFail = false,
                            EndPoints = {appSettings.ElasticEndpoint},
                            Ssl = true,
                            SyncTimeout = 15000,
                            AsyncTimeout = 15000
                        };
                    });
        
                    // The distributed branches register the same strategy type; only the
                    // IDistributedCache backing differs between them.
                    services.AddSingleton<ICacheStrategy, DistributedDataCacheStrategy>();
                    break;
                case "sql":
                    // The SQL Server cache does not create its table, so dbo.Sessions must already
                    // exist in the SqlServerSessionStateDB database.
                    services.AddDistributedSqlServerCache(options =>
                    {
                        options.ConnectionString = appSettings.SqlServerSessionStateDB;
                        options.SchemaName = "dbo";
                        options.TableName = "Sessions";
                    });
        
                    services.AddSingleton<ICacheStrategy, DistributedDataCacheStrategy>();
                    break;
                default:
                    // Any other CacheType keeps cached data in this process's memory only, so it
                    // is not shared with other instances.
                    services.AddSingleton<ICacheStrategy, SingleServerMemoryCacheStrategy>();
                    break;
            }
#endregion
            
            // Each call to the Func builds a new TrackerContext that the container does not track,
            // so whoever calls it must dispose the context.
            services.AddSingleton<Func<TrackerContext>>(ctx => { return () => new TrackerContext(dbOptions); });
            services.AddTransient<MassUpdateByQueryMainEntry>();
            // AppSettings is registered here and under IElasticSearchConfig, IServiceAppSettings,
            // IMongoConfig and IAWSConfig as transient, so each resolution constructs a fresh
            // AppSettings, separate from the appSettings object passed into Configure.
            services.AddTransient<IAppSettings, AppSettings>();
            services.AddTransient<IElasticSearchConfig, AppSettings>();
            services.AddTransient<IServiceMainEntry, ServiceMainEntry>();
            services.AddTransient<IJsonConverter, JsonConverter>();
            services.AddTransient<IServiceMainEntry, ServiceMainEntry>();
            services.AddTransient<IServiceAppSettings,  AppSettings>();
            services.AddTransient<ISystemServicesHelper, SystemServicesHelper>();
            services.AddTransient<IDependencyInjectionFactory, DependencyInjectionFactory>();
            services.AddTransient<IWorkflowQueueWriter, WorkflowQueueWriter>();
            // ItemEsQueryBuilder also serves IItemActionQuery further down; as both are transient,
            // the two interfaces never share an instance.
            services.AddTransient<IEsQueryBuilder<ItemViewModelList>, ItemEsQueryBuilder>();
            services.AddTransient<IMongoSearchHelpers, MongoSearchHelpers>();
            services.AddTransient<IMongoConfig, AppSettings>();
            services.AddTransient<IEsUpdateHelper<ItemViewModelES>,EsUpdateHelper<ItemViewModelES>>();
            services.AddTransient<IEsUpdateHelper<CaseViewModelES>,EsUpdateHelper<CaseViewModelES>>();
            services.AddTransient<IEsUpdateHelper<PersonViewModelES>,EsUpdateHelper<PersonViewModelES>>();
            services.AddTransient<IPropUtils, PropUtils>();
            services.AddTransient<IDataCache, DataCache>();
            // The only singleton helper here: one instance lives for the whole process, and any
            // dependency it takes is resolved once and held for that lifetime.
            services.AddSingleton<IDataCachItemEs, DataCachItemEs>();
            services.AddTransient<IMediaStorageFileHelper, MediaStorageFileHelper>();
            services.AddTransient<IEsHelper, EsHelper>();
            services.AddTransient<IMongoItemHandler, MongoItemHandler>();
            services.AddTransient<IMongoPersonHandler,  MongoPersonHandler>();
            services.AddTransient<IMongoFactory, MongoFactory>();
            services.AddTransient<IItemHelper, ItemHelper>();
            services.AddTransient<IItemStatusList, ItemStatusList>();
            services.AddTransient<ICaseLevelPermissionsHelper, CaseLevelPermissionsHelper>();
            services.AddTransient<IPermissionsHelper, PermissionsHelper>();
            services.AddTransient<IWorkflowQueueWriter, WorkflowQueueWriter>();
            services.AddTransient<IMongoFieldRulesSettingsManager,  MongoFieldRulesSettingsManager>();
            services.AddTransient<IOrganizationFieldsSettingsHelper, OrganizationFieldsSettingsHelper>();
            services.AddTransient<IUserFormattingHelper,UserFormattingHelper>();
            services.AddTransient<IPersonFormattingHelper, PersonFormattingHelper>();
            services.AddTransient<IItemMassUpdateByQueryQueueReader, ItemMassUpdateByQueryQueueReader>();
            services.AddTransient<IItemMassUpdateByQueryCustomDataQueueReader, ItemMassUpdateByQueryCustomDataQueueReader>();
            services.AddTransient<IReportCustomFormFieldHelper, ReportCustomFormFieldHelper>();
            services.AddTransient<IDateTimeHelper, DateTimeHelper>();
            services.AddTransient<IAWSConfig, AppSettings>();
            services.AddTransient<IMongoSequenceHandler, MongoSequenceHandler>();
            services.AddTransient<IDateFormattingHelper, DateFormattingHelper>();
            services.AddTransient<ILocationHelper, LocationHelper>();
            services.AddTransient<ITranslationsHelperBase, TranslationsHelperBase>();
            services.AddTransient<IFormHelper, FormHelper>();
            services.AddTransient<IRabbitMqConfig, RabbitMqConfig>();
            services.AddTransient<ITasksHelper, TasksHelper>();
            services.AddTransient<IOrganizationItemSharingHelper, OrganizationItemSharingHelper>();
            services.AddTransient<INestedFilterBuilder, NestedFilterBuilder>();
            services.AddTransient<IESQueryTypesBuilder, ESQueryTypesBuilder>();
            services.AddTransient<IGetSortFieldHandler<ItemViewModelES>, ItemGetSortFieldHandler>();
            services.AddTransient<IGetSortFieldHandler<NoteViewModelES>, NoteGetSortFieldHandler>();
            services.AddTransient<IDiscReportMethods, DiscReportMethods>();
            // Registered by concrete type, so consumers must request the class itself rather than
            // an interface.
            services.AddTransient<ItemViewModelESToItemViewModelListConverter>();
            services.AddTransient<ItemViewModelListConverter>();
            services.AddTransient<IEntityExtendedFormattingHelper<ItemViewModel>,  ItemFormattingHelper>();
            services.AddTransient<IEntityExtendedFormattingHelper<ItemHistoryMongo>, ItemHistoryFormattingHelper>();
            services.AddTransient<IEsFormConverter,  EsFormConverter>();
            services.AddTransient<ITransactionHelper, TransactionHelper>();
            services.AddTransient<IItemHistoryHelper, ItemHistoryHelper>();
            services.AddTransient<ISharedMediaHelper, SharedMediaHelper>();
            services.AddTransient<ISharedNotesUtilHelper,  SharedNotesUtilHelper>();
            services.AddTransient<IItemTransactionHelper, ItemTransactionHelper>();
            services.AddTransient<IUserHelper, UserHelper>();
            services.AddTransient<ITransactionUpdateHelper, TransactionUpdateHelper>();
            services.AddTransient<IMediaHelper, MediaHelper>();
            services.AddTransient<IDataVisibilityHelper, DataVisibilityHelper>();
            services.AddTransient<IMongoSearchOrderByCustomField,  MongoSearchOrderByCustomField>();
            services.AddTransient<IItemMassUpdateByQueryHelper, ItemMassUpdateByQueryHelper>();
            services.AddTransient<TagViewModelConverter>();
            services.AddTransient<IItemActionQuery, ItemEsQueryBuilder>();
            services.AddTransient<ITagHelper, TagHelper>();
            services.AddTransient<INoteTaskHelper, NoteTaskHelper>();
            services.AddTransient<IFormatNoteTask, FormatNoteTask>();
            services.AddTransient<IAutoReportItemReturnHelper, AutoReportItemReturnHelper>();
            services.AddTransient<IAddressHelper,  AddressHelper>();
            services.AddTransient<IPersonHelper, PersonHelper>();
            services.AddTransient<IItemDispositionHistoryHelper, ItemDispositionHistoryHelper>();
            services.AddTransient<IFormListConverter,  FormListConverter>();

            // The factory is a singleton, so provider is the root container and each call returns
            // a new transient IItemActionQuery resolved from it.
            services.AddSingleton<Func<IItemActionQuery>>(provider =>
            {
                return () => provider.GetRequiredService<IItemActionQuery>();
            });

            services.AddSingleton<Func<IEsQueryBuilder<ItemViewModelList>>>(provider =>
                {
                    return () => provider.GetRequiredService<IEsQueryBuilder<ItemViewModelList>>();
                });

            services.AddSingleton<Func<IItemHelper>>(provider =>
            {
                return () => provider.GetRequiredService<IItemHelper>();
            });

            // CreateMapper returns IMapper, so the shared mapper is registered under IMapper.
            services.AddSingleton(mapper);
        }

    }
}
