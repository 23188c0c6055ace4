using System.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Controllers;
using Oblatix.ManicTime.Server.Security;
using Xunit;

namespace Oblatix.ManicTime.Server.Controllers.Api
{
    /// <summary>
    /// These samples sit in the namespaces the filter checks, because the rights a controller needs
    /// follow its namespace.
    /// </summary>
    public class SampleApiController;
}

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports
{
    public class SampleReportsController;
}

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Public
{
    public class SamplePublicController;
}

namespace Oblatix.ManicTime.Server.Controllers.WebSite
{
    /// <summary>
    /// A "privateapi/" route is allowed with no rights.
    /// </summary>
    [Route("privateapi/sample")]
    public class SamplePrivateApiController;

    /// <summary>
    /// This route shares the "privateapi" prefix but not the segment, so it is refused.
    /// </summary>
    [Route("privateapix")]
    public class SampleNotPrivateApiController;
}

namespace Server.Tests
{
    public class ControllerAuthorizationFilterTests
    {
        [Theory]
        [InlineData(typeof(Oblatix.ManicTime.Server.Controllers.Api.SampleApiController), new[] { Operation.ApiAccess }, true)]
        [InlineData(typeof(Oblatix.ManicTime.Server.Controllers.Api.SampleApiController), new[] { Operation.UiAccess }, false)]
        [InlineData(typeof(Oblatix.ManicTime.Server.Controllers.WebSite.Reports.SampleReportsController), new[] { Operation.UiAccess, Operation.UiReportsAccess }, true)]
        [InlineData(typeof(Oblatix.ManicTime.Server.Controllers.WebSite.Reports.SampleReportsController), new[] { Operation.UiAccess }, false)]
        [InlineData(typeof(Oblatix.ManicTime.Server.Controllers.WebSite.Public.SamplePublicController), new Operation[0], true)]
        [InlineData(typeof(Oblatix.ManicTime.Server.Controllers.WebSite.SamplePrivateApiController), new Operation[0], true)]
        [InlineData(typeof(Oblatix.ManicTime.Server.Controllers.WebSite.SampleNotPrivateApiController), new Operation[0], false)]
        public void ControllersNeedTheRightsOfTheirNamespace(Type controller, Operation[] operations, bool allowed)
        {
            var services = new ServiceCollection()
                .AddSingleton<IAuthorizationTokenAccessor>(new RequestUserAccessor { Token = new AuthorizationToken(operations) })
                .BuildServiceProvider();
            var actionContext = new ActionContext(
                new DefaultHttpContext { RequestServices = services },
                new RouteData(),
                new ControllerActionDescriptor { ControllerTypeInfo = controller.GetTypeInfo() });
            var context = new AuthorizationFilterContext(actionContext, []);

            new ControllerAuthorizationFilter().OnAuthorization(context);

            // A null Result means the filter let the request through.
            Assert.Equal(allowed, context.Result == null);
        }
    }
}
