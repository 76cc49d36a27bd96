/*
 * Adapts IAppSettings to IRabbitMqConfig. Host, username, password, port and the workflow queue
 * name are forwarded from the settings and read again on every access. Every other queue name
 * throws NotSupportedException. Code that reads one of them through this config fails at the
 * moment of access, not when the config is built.
 */
using Core.Helpers.QueueAccess;
using System;

namespace MassUpdateByQueryService;

public class RabbitMqConfig : IRabbitMqConfig
{
    private readonly IAppSettings _appSettings;

    public RabbitMqConfig(IAppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    public string RabbitMqHostName => _appSettings.RabbitMqHostName;

    public string RabbitMqUsername => _appSettings.RabbitMqUsername;

    public string RabbitMqPassword => _appSettings.RabbitMqPassword;

    /// <summary>
    /// The throwing members all follow this pattern, and this service supplies no value for any of
    /// them.
    /// </summary>
    public string RabbitMqAutoDispoQueue => throw new NotSupportedException();

    public int RabbitMqPort => _appSettings.RabbitMqPort;

    public string RabbitMqWorkflowQueue => _appSettings.RabbitMqWorkflowQueue;

    public string RabbitMqExportQueue => throw new NotSupportedException();

    public string RabbitMqPeopleMergeQueue => throw new NotSupportedException();

    public string RabbitMqReportQueue => throw new NotSupportedException();

    public string RabbitMqImportQueue => throw new NotSupportedException();

    public string RabbitMqDataDeleteQueue => throw new NotSupportedException();

    public string RabbitMqVerificationQueue => throw new NotSupportedException();

    public string RabbitMqChangePrimaryCaseQueue => throw new NotSupportedException();

    public string RabbitMqNewUsersQueue => throw new NotSupportedException();

    public string RabbitMqShareViewQueue => throw new NotSupportedException();

    public string RabbitMqMassDownloadQueue => throw new NotSupportedException();

    public string RabbitMqErrorQueue => throw new NotSupportedException();

    public string RabbitMqLocationMoveQueue => throw new NotSupportedException();

    public string RabbitMqContainerAutoDeactivateQueue => throw new NotSupportedException();
}
