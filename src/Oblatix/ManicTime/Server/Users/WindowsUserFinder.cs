/*
 * Converts between Windows account names and security identifiers and looks up display name and
 * email through System.DirectoryServices.AccountManagement. Find and FindBySecurityId both end in
 * FindByIdentityReference. That method maps the identity back to an account name and builds a
 * WindowsUser whose details delegate is this class's GetUserDetailsAsync. An identity that cannot
 * be mapped yields null, and directory errors are written to the application log.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Windows;

namespace Oblatix.ManicTime.Server.Users
{
    public class WindowsUserFinder : IWindowsUserFinder
    {
        [SupportedOSPlatform("windows")]
        public WindowsUser Find(string username)
        {
            // A bare name is prefixed with the machine's NetBIOS domain and a backslash. Names
            // already in domain\name or name@domain form are used as given.
            var qualifiedUsername = username.Contains('\\') || username.Contains('@') 
                    ? username 
                    : SharedWindowsHelper.GetMachineNetBiosDomain() + "\\" + username;
            var ntAccount = new NTAccount(qualifiedUsername);
            
            try
            {
                var securityIdentifier = ntAccount.Translate(typeof(SecurityIdentifier));
                return FindByIdentityReference(securityIdentifier);
            }
            catch (SystemException)
            {
                // IdentityNotMappedException derives from SystemException, so an unknown account
                // ends here and yields null.
                return null;
            }
        }

        [SupportedOSPlatform("windows")]
        public WindowsUser FindBySecurityId(string securityIdentifier)
        {
            return FindByIdentityReference(new SecurityIdentifier(securityIdentifier));
        }

        [SupportedOSPlatform("windows")]
        public Task<UserDetails> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken)
        {
            return Task.Run<UserDetails>(() =>
            {
                try
                {
                    // The local machine is searched before the domain, and the first context that
                    // returns a non-null name wins.
                    var contextTypes = new[]
                    {
                        ContextType.Machine,
                        ContextType.Domain, 
                    };

                    foreach(var contextType in contextTypes)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        
                        var userDetails = GetUserDetails(securityIdentifier, contextType);

                        cancellationToken.ThrowIfCancellationRequested();
                        
                        if(userDetails?.Name != null)
                            return userDetails;
                    }
                }
                catch(Exception e) when (e is not OperationCanceledException)
                {
                    // The filter above excludes cancellation, so it propagates and the task ends
                    // cancelled. Any other failure is logged and the task returns null.
                    ApplicationLog.WriteError(e);
                }

                return null;
            }, cancellationToken);
        }

        [SupportedOSPlatform("windows")]
        private UserDetails GetUserDetails(string securityIdentifier, ContextType contextType)
        {
            try
            {
                using(var principalContext = new PrincipalContext(contextType))
                {
                    using var principal = UserPrincipal.FindByIdentity(principalContext, securityIdentifier);
                    if(principal != null)
                    {
                        // The display name falls back to the principal's account name when it is
                        // null.
                        return new UserDetails(principal.DisplayName ?? principal.Name, principal.EmailAddress);
                    }
                }
            }
            catch(Exception e)
            {
                ApplicationLog.WriteError(e);
            }

            return null;
        }

        [SupportedOSPlatform("windows")]
        private WindowsUser FindByIdentityReference(IdentityReference identityReference)
        {
            try
            {
                // Translating back to NTAccount gives the account name as the system reports it,
                // which becomes Username. The given identity's string form becomes UserKey.
                var finalIdentityReference = identityReference.Translate(typeof(NTAccount));
                return new WindowsUser(
                    identityReference.ToString(), 
                    finalIdentityReference.Value,
                    GetUserDetailsAsync);
            }
            catch(IdentityNotMappedException)
            {
                return null;
            }
        }
    }
}
