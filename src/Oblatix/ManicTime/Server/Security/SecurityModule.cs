using Autofac;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

public class SecurityModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<RequestUserAccessor>().As<IUserAccessor>().As<IAuthorizationTokenAccessor>().InstancePerLifetimeScope();
        builder.RegisterType<PasswordHasher>().SingleInstance();
        builder.RegisterType<UserDatabase>().As<IUserDatabase>().As<IDocumentDatabase>().SingleInstance();
        builder.RegisterType<ServerRoleDatabase>().As<IDocumentDatabase>().AsSelf().SingleInstance();
    }
}
