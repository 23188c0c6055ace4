using Autofac;
using Oblatix.ManicTime.Server.DependencyInjection;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Plugins;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Registers the user service and the records it keeps or removes.
/// </summary>
public class UsersModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // One instance serves every lifetime scope, so any state it keeps is shared by all
        // requests.
        builder.RegisterType<UserService>().As<IUserService>().SingleInstance();
        builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
        // The checkers are per lifetime scope, so each scope gets its own instance and nothing is
        // shared between scopes.
        builder.RegisterType<VisibleUsersChecker>().InstancePerLifetimeScope();
        builder.RegisterType<TeamMembersChecker>().InstancePerLifetimeScope();
        builder.RegisterType<ErrorHelper>().SingleInstance();
        builder.RegisterType<TokenGenerator>().SingleInstance();
        builder.RegisterType<UserContextScopeFactory>().As<IUserContextScopeFactory>().SingleInstance();
        builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
        builder.RegisterType<ScreenshotsDiagnosticsService>().SingleInstance();
        builder.RegisterType<AssignmentUpdaterFactory>().SingleInstance();
        // TimelineService also resolves as IDocumentDatabase. As a single instance, the same
        // object serves both services.
        builder.RegisterType<TimelineService>().As<ITimelineService>().As<IDocumentDatabase>().SingleInstance();
        // TeamDatabase is one shared object that resolves as itself, as a document database and as
        // the source of TeamSaved events.
        builder.RegisterType<TeamDatabase>().AsSelf().As<IDocumentDatabase>().As<IObservable<TeamSaved>>().SingleInstance();
        // Each type resolves as itself and as IDocumentDatabase. Because it is registered as a
        // single instance, both resolve to the same object.
        builder.RegisterTypes(typeof(LeaveService), typeof(LeaveTypeDatabase), typeof(AnnualLeaveDatabase),
                typeof(NotificationService), typeof(TagCombinationListDatabase), typeof(AssignmentDatabase))
            .AsSelf().As<IDocumentDatabase>().SingleInstance();
    }
}
