/*
 * Chooses whether expiry is fixed at save time or renewed on reads.
 */
namespace Peltara.Client.SharedDataService.Models
{
    public enum ExpirationType
    {
        Absolute,
        Sliding
    }
}
