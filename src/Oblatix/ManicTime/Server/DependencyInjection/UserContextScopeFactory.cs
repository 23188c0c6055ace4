using System.Reactive.Disposables;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Server.DependencyInjection;

public interface IUserContextScopeFactory
{
    /// <summary>
    /// Makes the context the current one until the scope is disposed.
    /// </summary>
    IDisposable Create(UserContext userContext);
}

public class UserContextScopeFactory : IUserContextScopeFactory
{
    public IDisposable Create(UserContext userContext)
    {
        var previous = UserContext.Current;
        UserContext.Current = userContext;
        return Disposable.Create(() => UserContext.Current = previous);
    }
}
