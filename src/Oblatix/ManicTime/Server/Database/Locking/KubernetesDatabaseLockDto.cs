/*
 * JSON payload of a database lock, naming the pod that holds it.
 */
namespace Oblatix.ManicTime.Server.Database.Locking
{
    public class KubernetesDatabaseLockDto
    {
        public string PodName { get; set; }
    }
}
