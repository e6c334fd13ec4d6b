/*
 * Runs a small web app built on the Http helpers. Monitoring options are bound from the Monitoring
 * configuration section. Only controllers derived from ExampleControllerBase are served, the
 * fallback exception middleware wraps every controller request, and LifetimeLogger logs when the
 * host starts and stops.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Alrinor.Spider.BusinessCenter.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.Services.AddMonitoringService(o => builder.Configuration.GetSection("Monitoring").Bind(o));
SbcControllerFeatureProvider.Register(builder.Services.AddControllers(), typeof(ExampleControllerBase).GetTypeInfo());
builder.Services.AddHostedService<LifetimeLogger>();

WebApplication app = builder.Build();
// Registered before MapControllers so it surrounds every controller action; the exception thrown
// by /fail becomes a 500 response that carries the request's trace id.
app.UseMiddleware<SbcFallbackExceptionHandlerMiddleware>();
app.MapControllers();
app.Run();

public abstract class ExampleControllerBase : ControllerBase
{
}

public class ExampleController : ExampleControllerBase
{
	[HttpGet("hello/{name}")]
	public string Hello(string name) => $"Hello, {name}!";

	[HttpGet("fail")]
	public string Fail() => throw new InvalidOperationException("Example failure");

	[HttpGet("cancel")]
	public async Task<string> Cancel()
	{
		// If the client disconnects, RequestAborted cancels the delay, and the fallback middleware
		// answers the resulting OperationCanceledException with a 204. Otherwise the action
		// returns after a full minute.
		await Task.Delay(TimeSpan.FromMinutes(1), HttpContext.RequestAborted);
		return "Not cancelled";
	}
}

// Not derived from ExampleControllerBase, so the filter leaves it out.
public class OtherController : ControllerBase
{
	[HttpGet("other")]
	public string Other() => "Not served";
}

public class LifetimeLogger : StartupCompleteHostedServiceBase
{
	private readonly ILogger<LifetimeLogger> _logger;

	public LifetimeLogger(IApplicationLifetime applicationLifetime, ILogger<LifetimeLogger> logger) : base(applicationLifetime)
	{
		_logger = logger;
	}

	protected override void OnStarted() => _logger.LogInformation("Started");

	protected override void OnStopping() => _logger.LogInformation("Stopping");

	protected override void OnStopped() => _logger.LogInformation("Stopped");
}
