using k8s.Models;

namespace Oblatix.ManicTime.Server.Database.Locking
{
    public interface IKubernetesApi
    {
        /// <summary>
        /// Returns a V1PodList for the given name; passing a cancellation token is optional.
        /// </summary>
        Task<V1PodList> ListPodsAsync(string name, CancellationToken cancellationToken = default);
    }
}
