/*
 * A database lock provider whose lock value is a JSON object holding the current machine name as
 * the pod name. Ownership is decided by comparing the stored pod name with this process's machine
 * name, ignoring case. Liveness is decided by asking Kubernetes for pods with the stored name and
 * checking whether any of them has not yet finished. A null lock value is treated as neither owned
 * nor alive.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DatabaseInitialization.Locking;
using Oblatix.ManicTime.Shared.Json;
using k8s.Models;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.Database.Locking
{
    public class KubernetesDatabaseLockProvider : IDatabaseLockProvider
    {
        private readonly IKubernetesApi _kubernetesApi;

        public bool IsLockOwnedByMe(string value)
        {
            // A null value short-circuits to false before any deserialization happens.
            return value != null && LockBelongsToPod(CreateDto(value), Environment.MachineName);
        }

        public KubernetesDatabaseLockProvider(IKubernetesApi kubernetesApi)
        {
            _kubernetesApi = kubernetesApi;
        }

        public async Task<bool> IsLockOwnerAliveAsync(string value, CancellationToken cancellationToken = default)
        {
            if (value == null)
                return false;

            var dto = CreateDto(value);

            var podsList = await _kubernetesApi
                    .ListPodsAsync(dto.PodName, cancellationToken)
                    .ConfigureAwait(false);

            // Succeeded and Failed are terminal phases, so Pending, Running or Unknown pods count
            // as alive; when no pod with that name is found, the result is false.
            return podsList.Items.Any(item => !item.Status.Phase.IsAnyOf("Succeeded", "Failed"));
        }

        public string CreateLock()
        {
            var dto = new KubernetesDatabaseLockDto
            {
                    PodName = Environment.MachineName
            };

            // This produces the same JSON shape that CreateDto reads back when the lock is
            // checked.
            return JsonConvert.SerializeObject(dto, JsonSettings.Default);
        }

        private bool LockBelongsToPod(KubernetesDatabaseLockDto dto, string podName)
        {
            // The comparison ignores case, so "Pod-A" matches "pod-a".
            return dto.PodName.Equals(podName, StringComparison.OrdinalIgnoreCase);
        }

        private KubernetesDatabaseLockDto CreateDto(string value)
        {
            return JsonConvert.DeserializeObject<KubernetesDatabaseLockDto>(value);
        }
    }
}
