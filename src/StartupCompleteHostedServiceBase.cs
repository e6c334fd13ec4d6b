/*
 * Base hosted service that lets subclasses react to host lifetime events: StartAsync registers
 * OnStarted, OnStopping and OnStopped as callbacks on the IApplicationLifetime tokens, each empty
 * by default and meant to be overridden. StopAsync does nothing, since shutdown work runs through
 * the OnStopping and OnStopped callbacks.
 */
using Microsoft.Extensions.Hosting;
using System.Threading;
using System.Threading.Tasks;

namespace Alrinor.Spider.BusinessCenter.Http
{
	public class StartupCompleteHostedServiceBase : IHostedService
	{
		#region infrastructure

		private readonly IApplicationLifetime _applicationLifetime;

		public StartupCompleteHostedServiceBase(IApplicationLifetime applicationLifetime)
		{
			_applicationLifetime = applicationLifetime;
		}

		#endregion

		Task IHostedService.StartAsync(CancellationToken cancellationToken)
		{
			_applicationLifetime.ApplicationStarted.Register(OnStarted);
			_applicationLifetime.ApplicationStopping.Register(OnStopping);
			_applicationLifetime.ApplicationStopped.Register(OnStopped);
			return Task.CompletedTask;
		}

		protected virtual void OnStopped()
		{
		}

		protected virtual void OnStopping()
		{
		}

		protected virtual void OnStarted()
		{
		}

		Task IHostedService.StopAsync(CancellationToken cancellationToken)
		{
			return Task.CompletedTask;
		}
	}
}
