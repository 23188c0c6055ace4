/*
 * A thin Kubernetes client wrapper that creates the client lazily, on first use, and lists pods
 * across all namespaces, optionally filtered to a single pod name.
 */
using System.Net.Http;
using k8s;
using k8s.Models;

namespace Oblatix.ManicTime.Server.Database.Locking
{
    public class KubernetesApi : IKubernetesApi
    {
        /// <summary>
        /// The client is built only on the first call that needs it; Lazy's default mode runs
        /// Create just once even when threads race.
        /// </summary>
        private readonly Lazy<IKubernetes> _lazyKubernetes = new Lazy<IKubernetes>(Create);

        private IKubernetes Kubernetes => _lazyKubernetes.Value;

        public async Task<V1PodList> ListPodsAsync(string name, CancellationToken cancellationToken = default)
        {
            // A null name sends no field selector, so pods of every name are returned.
            var queryString = name == null ? null : "metadata.name=" + name;

            var result = await Kubernetes.CoreV1.ListPodForAllNamespacesWithHttpMessagesAsync(
                    fieldSelector: queryString,
                    cancellationToken: cancellationToken
            ).ConfigureAwait(false);

            return result.Body;
        }

        private static IKubernetes Create()
        {
            // Inside a cluster the in-cluster configuration is used; elsewhere the client reads
            // the local kubeconfig file.
            return new Kubernetes(
                    KubernetesClientConfiguration.IsInCluster()
                            ? KubernetesClientConfiguration.InClusterConfig()
                            : KubernetesClientConfiguration.BuildConfigFromConfigFile(),
                    Array.Empty<DelegatingHandler>());
        }
    }
}
