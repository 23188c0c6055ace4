using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Security;
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.ExceptionHandling;
using Oblatix.ManicTime.Server.Hosting;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Checks;
using Oblatix.ManicTime.Shared.StartupServices;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Server.Tests;

[Collection("Server")]
public class PipelineTests(ServerFixture server)
{
    [Fact]
    public async Task MissingApiPathIs404AndAnErrorPageGoesOnlyToPageRequests()
    {
        // Without an Accept header the 404 carries an HTML error page; with application/json it
        // keeps an empty body.
        var pageResponse = await server.Client.GetAsync("/api/missing");
        Assert.Equal(HttpStatusCode.NotFound, pageResponse.StatusCode);
        Assert.Contains("<title>Error</title>", await pageResponse.Content.ReadAsStringAsync());

        var scriptRequest = new HttpRequestMessage(HttpMethod.Get, "/api/missing") { Headers = { { "Accept", "application/json" } } };
        var scriptResponse = await server.Client.SendAsync(scriptRequest);
        Assert.Equal(HttpStatusCode.NotFound, scriptResponse.StatusCode);
        Assert.Empty(await scriptResponse.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task RegisteredStartupServicesStartAfterTheHostAndInitDbOnlyWithItsArgument()
    {
        var controller = server.Resolve<StartupServiceController>();
        Assert.Equal(StartupServicesState.Started, server.Resolve<StartupServicesStateAccessor>().State);
        Assert.Contains(server.Resolve<IEnumerable<IStartupService>>(), s => s is ServerDatabaseInitializationService);

        // The database is initialized only when the first argument is true.
        Assert.Equal(StartupServiceStartResult.NotStarted, await new ServerDatabaseInitializationService(new ServerStartupArguments(false, false)).StartAsync(default));
        Assert.Equal(StartupServiceStartResult.Started, await new ServerDatabaseInitializationService(new ServerStartupArguments(true, false)).StartAsync(default));
        Assert.NotNull(controller);
    }

    [Fact]
    public async Task StartupServiceControllerStopsOnlyStartedServicesAndMarksStarted()
    {
        var started = new RecordingService(StartupServiceStartResult.Started);
        var notStarted = new RecordingService(StartupServiceStartResult.NotStarted);
        var state = new StartupServicesStateAccessor();
        var controller = new StartupServiceController([started, notStarted], state);

        var context = new DefaultHttpContext { Response = { Body = new MemoryStream() } };
        // Until the services start, the state isn't Started, so the middleware answers 503.
        await new ServerStartingMiddleware(_ => Task.CompletedTask, state).Invoke(context);
        Assert.Equal(503, context.Response.StatusCode);

        await controller.StartAllServicesAsync(default);
        Assert.Equal(StartupServicesState.Started, state.State);

        // Only services whose StartAsync returned Started are stopped.
        await controller.StopAllServicesAsync(TimeSpan.FromSeconds(1), default);
        Assert.True(started.Stopped);
        Assert.False(notStarted.Stopped);
    }

    [Theory]
    [InlineData(typeof(NotFoundException), 404, null)]
    [InlineData(typeof(SecurityException), 403, null)]
    [InlineData(typeof(ValidationException), 400, null)]
    [InlineData(typeof(ConcurrencyException), 409, null)]
    [InlineData(typeof(OperationValidationException), 403, "E1")]
    [InlineData(typeof(ConcurrencyValidationException), 409, "E1")]
    [InlineData(typeof(ErrorCodeException), 400, "E1")]
    public async Task ExceptionsMapToStatusCodes(Type exceptionType, int statusCode, string errorCode)
    {
        // Types with an error code take (code, null), the others a message. The body must contain
        // whichever was given.
        var exception = (Exception)(errorCode == null ? Activator.CreateInstance(exceptionType, "message") : Activator.CreateInstance(exceptionType, errorCode, null))!;
        var context = new DefaultHttpContext { RequestServices = server.Services, Response = { Body = new MemoryStream() } };

        await new ActionExceptionHandlingMiddleware(_ => throw exception, NullLogger<ActionExceptionHandlingMiddleware>.Instance).Invoke(context);

        Assert.Equal(statusCode, context.Response.StatusCode);
        var body = System.Text.Encoding.UTF8.GetString(((MemoryStream)context.Response.Body).ToArray());
        Assert.Contains(errorCode ?? "message", body);
    }

    [Fact]
    public async Task OtherExceptionsAreNotHandled()
    {
        var context = new DefaultHttpContext();
        // Exception types with no mapping propagate out of the middleware.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new ActionExceptionHandlingMiddleware(_ => throw new InvalidOperationException(), NullLogger<ActionExceptionHandlingMiddleware>.Instance).Invoke(context));
    }

    private class RecordingService(StartupServiceStartResult result) : IStartupService
    {
        public bool Stopped { get; private set; }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken) => Task.FromResult(result);

        public Task StopAsync(CancellationToken cancellationToken)
        {
            Stopped = true;
            return Task.CompletedTask;
        }
    }
}
