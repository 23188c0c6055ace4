/*
 * Represents a Windows account by its security identifier, stored as UserKey, and its account
 * name. Details such as display name and email are fetched on demand through an injected lookup
 * delegate. Create builds an instance from a WindowsIdentity, and GetUserDetailsAsync bounds the
 * lookup with a timeout.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Versioning;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    [SupportedOSPlatform("windows")]
    public class WindowsUser : IWindowsUser
    {
        private readonly Func<string, CancellationToken, Task<UserDetails>> _getUserDetailsBySidAsync;

        public string UserType => "Windows";
        
        public string UserKey { get; }
        public string Username { get; }

        public WindowsUser(
            string securityId, 
            string username, 
            Func<string, CancellationToken, Task<UserDetails>> getUserDetailsBySidAsync = null)
        {
            UserKey = securityId;
            Username = username;
            
            _getUserDetailsBySidAsync = getUserDetailsBySidAsync;
        }

        public static WindowsUser Create(
            System.Security.Principal.WindowsIdentity windowsIdentity,
            Func<string, CancellationToken, Task<UserDetails>> getUserDetailsBySidAsync = null)
        {
            if(windowsIdentity == null) 
                throw new ArgumentNullException(nameof(windowsIdentity));
            // An anonymous identity has no User security identifier, so there is no key to build a
            // user from.
            if(windowsIdentity.User == null) 
                throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));
            
            return new WindowsUser(windowsIdentity.User.ToString(), windowsIdentity.Name, getUserDetailsBySidAsync); 
        }

        public async Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            
            var task = _getUserDetailsBySidAsync(UserKey, cancellationToken);
            // The lookup races a delay. If the delay finishes first, null is returned and the
            // lookup task is not awaited further; for example, a 30 s timeout against a 45 s
            // lookup yields null after 30 s. A cancelled caller token ends the delay early, so the
            // result is also null unless the lookup has already finished.
            if(await Task.WhenAny(task, Task.Delay(timeout, cancellationTokenSource.Token)).ConfigureAwait(false) == task)
                return await task;
            
            cancellationTokenSource.Cancel();
            return null;
        }
    }
}
