/*
 * An Autofac module that registers the Kubernetes API client and the Kubernetes database lock
 * provider as singletons, but only when the process runs inside a Kubernetes cluster; outside a
 * cluster this module registers nothing.
 */
using Autofac;
using Oblatix.ManicTime.Shared.DatabaseInitialization.Locking;
using Oblatix.ManicTime.Shared.Logging;
using k8s;

namespace Oblatix.ManicTime.Server.Database.Locking
{
    public class DatabaseLockingModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Outside a cluster, IDatabaseLockProvider gets no registration from this module.
            if (KubernetesClientConfiguration.IsInCluster())
            {
                builder.RegisterType<KubernetesApi>()
                        .As<IKubernetesApi>().SingleInstance();

                builder.RegisterType<KubernetesDatabaseLockProvider>()
                        .As<IDatabaseLockProvider>()
                        .SingleInstance();

                ApplicationLog.WriteInfo("Kubernetes database lock provider enabled.");
            }
        }
    }
}
