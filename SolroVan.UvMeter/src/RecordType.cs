/*
 * Record kinds that fit in the four record-type bits of a raw flags word.
 */
namespace SolroVan.UvMeter
{
    public enum RecordType
    {
        Normal = 0,
        Target = 1
    }
}
