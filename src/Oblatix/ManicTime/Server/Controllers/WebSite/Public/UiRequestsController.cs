using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Public;

/// <summary>
/// Sends a UI request, read from the body by its name, to its handler and writes the response;
/// a stream of items is written a JSON line an item. Requests that are not anonymous need a
/// signed-in user.
/// </summary>
[Route("ui-api/requests")]
public class UiRequestsController(RequestTypeCache requestTypeCache, IUserAccessor userAccessor) : Controller
{
    [HttpPost("{requestName}")]
    public async Task<IActionResult> Post(string requestName, CancellationToken cancellationToken)
    {
        var requestType = requestTypeCache.GetType(requestName);
        if (requestType == null)
            return NotFound();

        // A request type with no UiRequestAttribute, or with Anonymous access, needs no user. Any
        // other access value only requires a signed-in user here.
        if (requestType.GetCustomAttribute<UiRequestAttribute>(false)?.Access is not (null or UiRequestAccess.Anonymous) && userAccessor.User == null)
            return Unauthorized();

        // The request type must implement IRequest<> exactly once; Single throws otherwise.
        var responseType = requestType.GetInterfaces().Single(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRequest<>)).GetGenericArguments()[0];
        var handler = HttpContext.RequestServices.GetService(typeof(IRequestHandler<,>).MakeGenericType(requestType, responseType));
        if (handler == null)
            return NotFound();

        // The body is read only after the type, access and handler checks have passed.
        var request = await JsonSerializer.DeserializeAsync(Request.Body, requestType, UiRequestJsonOptions.Default, cancellationToken);
        var handling = (Task)handler.GetType().GetMethod("Handle")!.Invoke(handler, [request, cancellationToken])!;
        await handling;
        // Result is read by reflection because the task's response type is known only at run time.
        var response = handling.GetType().GetProperty("Result")!.GetValue(handling);

        var itemType = responseType.IsGenericType && responseType.GetGenericTypeDefinition() == typeof(IAsyncEnumerable<>) ? responseType.GetGenericArguments()[0] : null;
        if (itemType == null)
            return new ObjectResult(response) { Formatters = { UiRequestJsonOutputFormatter.Default } };

        // An IAsyncEnumerable response is streamed, so the content type must be set before the
        // first item is written.
        Response.ContentType = "application/x-ndjson";
        await (Task)typeof(AsyncEnumerableUiRequestExtensions).GetMethod(nameof(AsyncEnumerableUiRequestExtensions.WriteToNdJsonStreamAsync))!
            .MakeGenericMethod(itemType).Invoke(null, [response, Response.Body, cancellationToken])!;
        return new EmptyResult();
    }
}
