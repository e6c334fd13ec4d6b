/*
 * Tests the Http parts against in-process hosts. Covered are the monitoring listener across host
 * start, stop, disabling and a port conflict, plus the controller filter, the fallback exception
 * middleware and the startup-complete callbacks. Web hosts run on TestServer, so their requests
 * never reach the network, while the monitoring tests use a real loopback port. Every host logs
 * into _log, and the tests assert on its collected lines.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Alrinor.Spider.BusinessCenter.Http.Tests
{
	public class HttpPartsTests
	{
		/// <summary>
		/// xUnit creates a new class instance for each test, so Lines holds only the messages of
		/// the current test's hosts.
		/// </summary>
		private readonly LogSink _log = new LogSink();

		[Fact]
		public async Task Monitoring_listens_while_the_host_runs()
		{
			int port = FreePort();
			IHost host = MonitoredHost(true, port);
			await host.StartAsync();
			using (TcpClient client = new TcpClient())
			{
				await client.ConnectAsync(IPAddress.Loopback, port);
				// The listener writes the base name followed by CRLF to each connection, and "Sbc"
				// is the BaseName that MonitoredHost sets.
				Assert.Equal("Sbc", await new StreamReader(client.GetStream()).ReadLineAsync());
			}

			await host.StopAsync();
			// StopAsync closed the listener, so a new connection to the same port is refused.
			await Assert.ThrowsAsync<SocketException>(() => new TcpClient().ConnectAsync(IPAddress.Loopback, port));
		}

		[Fact]
		public async Task Monitoring_disabled_or_failed_leaves_the_host_running()
		{
			int port = FreePort();
			IHost disabled = MonitoredHost(false, port);
			await disabled.StartAsync();
			// When IsEnabled is false, nothing binds the port, so the connection is refused.
			await Assert.ThrowsAsync<SocketException>(() => new TcpClient().ConnectAsync(IPAddress.Loopback, port));
			await disabled.StopAsync();

			// Holding the port makes the listener's Start throw; the host must still start and
			// stop normally and log the failure.
			TcpListener taken = new TcpListener(IPAddress.Loopback, port);
			taken.Start();
			try
			{
				IHost failed = MonitoredHost(true, port);
				await failed.StartAsync();
				await failed.StopAsync();
				// Assert.Contains on the queue compares whole entries, so the logged message must
				// equal this text exactly.
				Assert.Contains("Spider Monitoring Framework start failed", _log.Lines);
			}
			finally
			{
				taken.Stop();
			}
		}

		[Fact]
		public async Task Controller_filter_serves_only_controllers_of_the_base_type()
		{
			using IHost host = await WebHost(
				services => SbcControllerFeatureProvider.Register(
					services.AddControllers().AddApplicationPart(typeof(HttpPartsTests).Assembly),
					typeof(FilteredControllerBase).GetTypeInfo()),
				app =>
				{
					app.UseRouting();
					app.UseEndpoints(endpoints => endpoints.MapControllers());
				});
			TestServer server = host.GetTestServer();

			Assert.Equal(StatusCodes.Status200OK, (await server.SendAsync(c => c.Request.Path = "/in")).Response.StatusCode);
			// OutController is in the same added assembly but does not derive from
			// FilteredControllerBase, so no route exists for it.
			Assert.Equal(StatusCodes.Status404NotFound, (await server.SendAsync(c => c.Request.Path = "/out")).Response.StatusCode);
		}

		[Fact]
		public async Task Fallback_turns_errors_into_a_500_with_the_trace_id_and_cancels_into_a_204()
		{
			using IHost host = await WebHost(
				services => { },
				app =>
				{
					app.UseMiddleware<SbcFallbackExceptionHandlerMiddleware>();
					app.Run(c =>
					{
						if (c.Request.Path == "/cancel")
						{
							// An already-cancelled token makes the thrown
							// OperationCanceledException look like a client abort.
							c.RequestAborted = new CancellationToken(true);
						}

						// Both /timeout and /cancel throw OperationCanceledException, and they
						// differ only in whether RequestAborted is cancelled, which decides
						// between 500 and 204.
						throw c.Request.Path == "/fail" ? new InvalidOperationException() : new OperationCanceledException();
					});
				});

			HttpContext failed = await host.GetTestServer().SendAsync(c => c.Request.Path = "/fail");
			Assert.Equal(StatusCodes.Status500InternalServerError, failed.Response.StatusCode);
			Assert.Equal("Unexpected internal error", failed.Features.Get<IHttpResponseFeature>().ReasonPhrase);
			Assert.Equal("text/plain", failed.Response.ContentType);
			// The body has the form "[trace id] Error on processing request".
			Assert.Equal($"[{failed.TraceIdentifier}] Error on processing request", await new StreamReader(failed.Response.Body).ReadToEndAsync());
			Assert.Contains($"Unhandled exception for request {failed.TraceIdentifier}", _log.Lines);

			HttpContext timedOut = await host.GetTestServer().SendAsync(c => c.Request.Path = "/timeout");
			// Without an aborted request, a cancellation counts as an ordinary error.
			Assert.Equal(StatusCodes.Status500InternalServerError, timedOut.Response.StatusCode);
			Assert.Contains($"Unhandled exception for request {timedOut.TraceIdentifier}", _log.Lines);

			HttpContext cancelled = await host.GetTestServer().SendAsync(c => c.Request.Path = "/cancel");
			Assert.Equal(StatusCodes.Status204NoContent, cancelled.Response.StatusCode);
			Assert.Equal("Operation was cancelled", cancelled.Features.Get<IHttpResponseFeature>().ReasonPhrase);
		}

		[Fact]
		public async Task Startup_complete_callbacks_follow_the_host()
		{
			List<string> calls = new List<string>();
			IHost host = new HostBuilder()
				.ConfigureServices(services => services.AddSingleton(calls).AddHostedService<RecordingHostedService>())
				.Build();

			await host.StartAsync();
			// After StartAsync only OnStarted has run; OnStopping and OnStopped follow, in that
			// order, during StopAsync.
			Assert.Equal(new[] { "started" }, calls);
			await host.StopAsync();
			Assert.Equal(new[] { "started", "stopping", "stopped" }, calls);
		}

		private static int FreePort()
		{
			// Binding port 0 lets the OS choose a free port, and the listener is stopped so the
			// test can bind it again.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// Returns a built host that has not been started; the caller runs StartAsync and
		/// StopAsync.
		/// </summary>
		private IHost MonitoredHost(bool isEnabled, int port)
		{
			return new HostBuilder()
				.ConfigureLogging(logging => logging.AddProvider(_log))
				.ConfigureServices(services => services.AddMonitoringService(o =>
				{
					o.IsEnabled = isEnabled;
					o.BaseName = "Sbc";
					o.TelnetPort = port;
				}))
				.Build();
		}

		/// <summary>
		/// Returns a host that is already started, with a TestServer in place of a network server;
		/// callers dispose it.
		/// </summary>
		private Task<IHost> WebHost(Action<IServiceCollection> services, Action<IApplicationBuilder> app)
		{
			return new HostBuilder()
				.ConfigureLogging(logging => logging.AddProvider(_log))
				.ConfigureWebHost(web => web.UseTestServer().ConfigureServices(services).Configure(app))
				.StartAsync();
		}
	}

	public abstract class FilteredControllerBase : ControllerBase
	{
	}

	public class InController : FilteredControllerBase
	{
		[HttpGet("in")]
		public string Get() => "in";
	}

	public class OutController : ControllerBase
	{
		[HttpGet("out")]
		public string Get() => "out";
	}

	public class RecordingHostedService : StartupCompleteHostedServiceBase
	{
		private readonly List<string> _calls;

		public RecordingHostedService(Microsoft.Extensions.Hosting.IApplicationLifetime applicationLifetime, List<string> calls) : base(applicationLifetime)
		{
			_calls = calls;
		}

		protected override void OnStarted() => _calls.Add("started");

		protected override void OnStopping() => _calls.Add("stopping");

		protected override void OnStopped() => _calls.Add("stopped");
	}

	/// <summary>
	/// Serves as both provider and logger: every category gets this same instance, and IsEnabled
	/// accepts all levels, so every message from any host lands in Lines.
	/// </summary>
	public sealed class LogSink : ILoggerProvider, ILogger
	{
		public ConcurrentQueue<string> Lines { get; } = new ConcurrentQueue<string>();

		public ILogger CreateLogger(string categoryName) => this;

		public IDisposable BeginScope<TState>(TState state) => null;

		public bool IsEnabled(LogLevel logLevel) => true;

		/// <summary>
		/// Only the formatted message is stored and the exception is dropped, so assertions match
		/// the message text alone.
		/// </summary>
		public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) => Lines.Enqueue(formatter(state, exception));

		public void Dispose()
		{
		}
	}
}
