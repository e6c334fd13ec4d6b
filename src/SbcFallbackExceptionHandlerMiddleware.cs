/*
 * Wraps the rest of the request pipeline and turns exceptions into responses. A cancellation
 * caused by the client aborting the request gets status 204 if no response has begun. Any other
 * exception is logged with the trace identifier and, if the response has not started, replaced by
 * a plain-text 500 carrying that identifier. Exceptions thrown after the response has started are
 * not caught here and propagate.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace Alrinor.Spider.BusinessCenter.Http
{
	public class SbcFallbackExceptionHandlerMiddleware
	{
		#region infrastructure

		private readonly RequestDelegate _next;
		private readonly ILogger<SbcFallbackExceptionHandlerMiddleware> _logger;

		public SbcFallbackExceptionHandlerMiddleware(RequestDelegate next, ILogger<SbcFallbackExceptionHandlerMiddleware> logger)
		{
			_next = next ?? throw new ArgumentNullException(nameof(next));
			_logger = logger;
		}

		#endregion

		public async Task InvokeAsync(HttpContext context)
		{
			try
			{
				// Call the next delegate/middleware in the pipeline
				await _next(context);
			}
			catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested)
			{
				// request aborted (we are not the owner of the HTTP transport); a started response keeps its status
				if (!context.Response.HasStarted)
				{
					IHttpResponseFeature responseFeature = context.Features.Get<IHttpResponseFeature>();
					responseFeature.ReasonPhrase = "Operation was cancelled";
					responseFeature.StatusCode = StatusCodes.Status204NoContent;
				}
			}
			catch (Exception ex) when (!context.Response.HasStarted)
			{
				_logger.LogError(ex, "Unhandled exception for request {TraceIdentifier}", context.TraceIdentifier);

				HttpResponse response = context.Response;

				// Clear discards the status and headers already set by later middleware, so the
				// error response starts empty.
				response.Clear();

				IHttpResponseFeature responseFeature = context.Features.Get<IHttpResponseFeature>();
				responseFeature.ReasonPhrase = "Unexpected internal error";
				responseFeature.StatusCode = StatusCodes.Status500InternalServerError;

				response.ContentType = "text/plain";

				await response.WriteAsync($"[{context.TraceIdentifier}] Error on processing request");
			}
		}
	}
}
