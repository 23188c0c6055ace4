using System.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// The operations that the signed-in user's roles allow.
/// </summary>
public class AuthorizationToken
{
    public static AuthorizationToken NotSet { get; } = new([]);

    private readonly IReadOnlySet<Operation> _operations;

    public AuthorizationToken(IEnumerable<Operation> operations)
    {
        _operations = operations.ToHashSet();
    }

    public bool IsAuthorized(Operation operation) => _operations.Contains(operation);

    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
            throw new SecurityException("Operation " + operation + " is not allowed.");
    }
}

public interface IAuthorizationTokenAccessor
{
    AuthorizationToken Token { get; set; }
}

public interface IUserAccessor
{
    ServerUser User { get; set; }
}

/// <summary>
/// Holds the signed-in user and their token for one request.
/// </summary>
public class RequestUserAccessor : IAuthorizationTokenAccessor, IUserAccessor
{
    public AuthorizationToken Token { get; set; } = AuthorizationToken.NotSet;

    public ServerUser User { get; set; }
}
