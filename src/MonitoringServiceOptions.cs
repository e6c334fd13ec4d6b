/*
 * Registers a hosted service that, when the options enable it, creates and starts a
 * SpiderMonitoringElementProvider as the host starts and stops it as the host shuts down.
 * AddMonitoringService binds the caller's delegate to MonitoringServiceOptions and adds
 * MonitoringService, which reads those options through IOptions in both StartAsync and StopAsync.
 * The provider created in StartAsync is kept in a field so that StopAsync stops that same
 * instance. Failures in either phase are logged rather than thrown, so they do not abort host
 * startup or shutdown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Alrinor.Spider.MonitoringFramework.Abstractions;
using Alrinor.Spider.MonitoringFramework.Spider;

namespace Alrinor.Spider.BusinessCenter.Http
{
	/// <summary>
	/// Options used by MonitoringService
	/// </summary>
	public class MonitoringServiceOptions
	{
		/// <summary>
		/// Starts to monitor using monitoring framework
		/// </summary>
		public bool IsEnabled { get; set; }

		/// <summary>
		/// Monitoring base name
		/// </summary>
		public string BaseName { get; set; }

		/// <summary>
		/// Monitoring telnet port
		/// </summary>
		public int? TelnetPort { get; set; }
	}

	public static class MonitoringServiceExtensions
	{
		public static void AddMonitoringService(this IServiceCollection services, Action<MonitoringServiceOptions> options)
		{
			// The delegate runs when the options are first resolved, not here; without this call
			// MonitoringService would receive default-constructed options with IsEnabled false.
			services.Configure(options);
			services.AddHostedService<MonitoringService>();
		}
	}

	internal class MonitoringService : IHostedService
	{
		private readonly ILogger<MonitoringService> _logger;
		private readonly IOptions<MonitoringServiceOptions> _options;
		private IMonitoringElementProvider _monitoringElementProvider;

		public MonitoringService(ILogger<MonitoringService> logger, IOptions<MonitoringServiceOptions> options)
		{
			_logger = logger;
			_options = options;
		}

		public Task StartAsync(System.Threading.CancellationToken cancellationToken)
		{
			if (_options.Value.IsEnabled)
            {
				try
				{
                    // Start Spider Monitoring Framework
                    _logger.LogTrace("Starting Spider Monitoring Framework");
                    // A null TelnetPort is passed as 0 through GetValueOrDefault.
                    _monitoringElementProvider = new SpiderMonitoringElementProvider(_options.Value.BaseName, _options.Value.TelnetPort.GetValueOrDefault());
                    _monitoringElementProvider.Start();

                    _logger.LogTrace("Spider Monitoring Framework started");
                }
                catch (Exception ex)
				{
                    // Handle exceptions
                    _logger.LogError(ex, "Spider Monitoring Framework start failed");
                }
			}

			return Task.CompletedTask;
		}

		public Task StopAsync(System.Threading.CancellationToken cancellationToken)
		{
			// The same IsEnabled check as in StartAsync decides whether a stop is attempted.
			if (_options.Value.IsEnabled)
			{
                try
                {
                    _monitoringElementProvider.Stop();
                }
                catch (Exception ex)
                {
                    // Handle exceptions
                    _logger.LogError(ex, "Spider Monitoring Framework stopping failed");
                }
            }

			return Task.CompletedTask;
		}
	}

}
