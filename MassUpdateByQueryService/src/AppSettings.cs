/*
 * Loads appsettings.json from the folder holding the entry executable and serves its values
 * through read-only properties that satisfy several configuration interfaces used by queue,
 * database, search and storage code. SetupConfig must run before any property is read, because
 * every getter goes to the shared configuration root, which stays null until then. Values are
 * looked up on every access rather than copied, so with the file watched for changes a later read
 * can return an edited value. Numeric, boolean and list values are converted at read time, so a
 * bad entry surfaces only when its property is first used.
 */
using System;
using System.IO;
using System.Reflection;
using Core.Db.ElasticSearch;
using Core.Db.Mongo;
using Core.Services.Shared;
using Core.Helpers.Files;
using Core.Helpers.QueueAccess;
using Microsoft.Extensions.Configuration;

namespace MassUpdateByQueryService
{
    public class AppSettings : IAppSettings, IRabbitMqESConfig, IServiceAppSettings, IMongoConfig, IElasticSearchConfig, IAWSConfig
    {
        /// <summary>
        /// Static, so every AppSettings instance reads the same root; calling SetupConfig again
        /// replaces it for all of them.
        /// </summary>
        private static IConfigurationRoot _configurationRoot;

        public void SetupConfig()
        {
            // The base path is the entry assembly's directory, so the file is found beside the
            // executable whatever the process's working directory is; optional: false makes Build
            // throw when the file is missing, and reloadOnChange re-reads it when it is edited.
            var builder = new ConfigurationBuilder()
                .SetBasePath(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location))
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);

            _configurationRoot = builder.Build();
        }

        /// <summary>
        /// The indexer returns null for an absent key, so this and the other string settings come
        /// back null rather than throwing when a key is left out.
        /// </summary>
        public string ServiceName { get { return _configurationRoot["ServiceName"]; } }
        //Database
        public string TrackerContext { get { return _configurationRoot.GetConnectionString("TrackerContext"); } }
        public string SqlServerSessionStateDB { get { return _configurationRoot.GetConnectionString("SqlServerSessionStateDB"); } }

        //RabbitMq
        public int NumberOfSubscribers { get { return Convert.ToInt32(_configurationRoot["NumberOfSubscribers"]); } }
        public string RabbitMqQueue { get { return _configurationRoot["RabbitMqQueue"]; } }
        public string RabbitMqHostName { get { return _configurationRoot["RabbitMqHostName"]; } }
        public string RabbitMqUsername { get { return _configurationRoot["RabbitMqUsername"]; } }
        public string RabbitMqPassword { get { return _configurationRoot["RabbitMqPassword"]; } }
        /// <summary>
        /// A missing port likewise reads as 0 rather than failing here.
        /// </summary>
        public int RabbitMqPort { get { return Convert.ToInt32(_configurationRoot["RabbitMqPort"]); } }

        //mass update
        public int NumberOfItemMassUpdateByQuerySubscribers { get { return Convert.ToInt32(_configurationRoot["NumberOfItemMassUpdateByQuerySubscribers"]); } }
        public int NumberOfItemMassUpdateFormsByQuerySubscribers { get { return Convert.ToInt32(_configurationRoot["NumberOfItemMassUpdateFormsByQuerySubscribers"]); } }
        public string RabbitMqItemMassUpdateByQueryQueue { get { return _configurationRoot["RabbitMqItemMassUpdateByQueryQueue"]; } }
        /// <summary>
        /// Each queue name here is paired with a separate fail exchange name, and both are read
        /// from the file independently.
        /// </summary>
        public string RabbitMqItemMassUpdateByQueryFailExchange { get { return _configurationRoot["RabbitMqItemMassUpdateByQueryFailExchange"]; } }
        public string RabbitMqItemMassUpdateFormsByQueryQueue { get { return _configurationRoot["RabbitMqItemMassUpdateFormsByQueryQueue"]; } }
        public string RabbitMqItemMassUpdateFormsByQueryFailExchange { get { return _configurationRoot["RabbitMqItemMassUpdateFormsByQueryFailExchange"]; } }

        //elastic search
        public bool UseElasticSearch
        {
            get
            {
                // Convert.ToBoolean returns false for a missing key and accepts "true" or "false"
                // in any case; other text such as "1" throws FormatException.
                return Convert.ToBoolean(_configurationRoot["UseElasticSearch"]);
            }
        }

        public string[] ElasticSearchUri
        {
            get
            {
                // Several nodes go in one entry separated by semicolons: "a;b" yields two
                // elements, and a trailing semicolon adds an empty one. Unlike the string
                // settings, a missing key throws NullReferenceException here because Split is
                // called on null.
                return _configurationRoot["ElasticSearchUri"].Split(';');
            }
        }

        /// <summary>
        /// Index names are passed through as written; no default applies when a key is absent.
        /// </summary>
        public string ItemsIndex { get { return _configurationRoot["ItemsIndex"]; } }

        public string CasesIndex { get { return _configurationRoot["CasesIndex"]; } }

        public string PeopleIndex { get { return _configurationRoot["PeopleIndex"]; } }

        public string NotesIndex { get { return _configurationRoot["NotesIndex"]; } }

        //MongoDb
        public string MongoUri { get { return _configurationRoot["MongoUri"]; } }

        public string MongoDatabase { get { return _configurationRoot["MongoDatabase"]; } }

        public string MongoLogDatabase { get { return _configurationRoot["MongoLogDatabase"]; } }

        //File saving location
        public int MediaStorageType { get { throw new NotImplementedException(); } }
        public string AwsS3AccessKey { get { throw new NotImplementedException(); } }
        public string AwsS3SecretKey { get { throw new NotImplementedException(); } }
        public string AwsS3Region { get { throw new NotImplementedException(); } }
        public string S3Bucket { get { throw new NotImplementedException(); } }
        public string UploadDestination { get { throw new NotImplementedException(); } }
        public string RootFilePath { get { throw new NotImplementedException(); } }

        public string AzureConnectionString { get { throw new NotImplementedException(); } }

        public string AzureContainerName { get { throw new NotImplementedException(); } }

        /// <summary>
        /// Returned as raw text; any interpretation of the value is left to the caller.
        /// </summary>
        public string CacheType { get { return _configurationRoot["CacheType"]; } }

        public string ElasticEndpoint { get { return _configurationRoot["ElasticEndpoint"]; } }

        //The rest of these config variables are not needed by MassUpdateByQueryService
        public string RabbitMqItemAddQueue { get { throw new NotImplementedException(); } }
        public string RabbitMqItemAddFailExchange { get { throw new NotImplementedException(); } }
        public string RabbitMqItemUpdateQueue { get { throw new NotImplementedException(); } }
        public string RabbitMqItemUpdateFailExchange { get { throw new NotImplementedException(); } }
        public string RabbitMqCaseAddQueue { get { throw new NotImplementedException(); } }
        public string RabbitMqCaseAddFailExchange { get { throw new NotImplementedException(); } }
        public string RabbitMqCaseUpdateQueue { get { throw new NotImplementedException(); } }
        public string RabbitMqCaseUpdateFailExchange { get { throw new NotImplementedException(); } }
        public string RabbitMqPersonUpdateQueue { get { throw new NotImplementedException(); } }
        public string RabbitMqPersonUpdatFailExchange { get { throw new NotImplementedException(); } }
        public string RabbitMqPersonAddQueue { get { throw new NotImplementedException(); } }
        public string RabbitMqPersonAddFailExchange { get { throw new NotImplementedException(); } }
        public string RabbitMqItemMassUpdateQueue { get { throw new NotImplementedException(); } }
        public string RabbitMqItemMassUpdateFailExchange { get { throw new NotImplementedException(); } }
        public string RabbitMqMassUpdateFormQueue { get { throw new NotImplementedException(); } }
        public string RabbitMqMassUpdateFormFailExchange { get { throw new NotImplementedException(); } }
        public string RabbitMqChangePrimaryCaseQueue { get { throw new NotImplementedException(); } }
        public string RabbitMqChangePrimaryCaseFailExchange { get { throw new NotImplementedException(); } }
        public string RabbitMqNoteAddQueue { get { throw new NotImplementedException(); } }
        public string RabbitMqNoteAddFailExchange { get { throw new NotImplementedException(); } }
        public string RabbitMqNoteUpdateQueue { get { throw new NotImplementedException(); } }
        public string RabbitMqNoteUpdateFailExchange { get { throw new NotImplementedException(); } }
        public string RabbitMqCheckinByQueryQueue { get { throw new NotImplementedException(); } }
        public string RabbitMqCheckinByQueryFailExchange { get { throw new NotImplementedException(); } }
        public string RabbitMqCheckoutByQueryQueue { get { throw new NotImplementedException(); } }
        public string RabbitMqCheckoutByQueryFailExchange { get { throw new NotImplementedException(); } }
        public string RabbitMqMoveByQueryQueue { get { throw new NotImplementedException(); } }
        public string RabbitMqMoveByQueryFailExchange { get { throw new NotImplementedException(); } }
        public string RabbitMqDisposalByQueryQueue { get { throw new NotImplementedException(); } }
        public string RabbitMqDisposalByQueryFailExchange { get { throw new NotImplementedException(); } }
        public string RabbitMqTransferByQueryQueue { get { throw new NotImplementedException(); } }
        public string RabbitMqTransferByQueryFailExchange { get { throw new NotImplementedException(); } }

        /// <summary>
        /// Read from the file like the settings near the top, so a missing key yields null.
        /// </summary>
        public string RabbitMqWorkflowQueue { get { return _configurationRoot["RabbitMqWorkflowQueue"]; } }
    }
}
