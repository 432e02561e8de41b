/*
 * Exposes a running byte total that controllers read and shift by signed deltas.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Peltara.Client.SharedDataService
{
    public interface IStorageSize
    {
        long GetStorageSize();

        Task CheckStorageSizeAsync(CancellationToken cancellationToken);
        void AddSize(long delta);

    }
}
